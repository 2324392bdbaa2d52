using System;
using System.ComponentModel;

namespace OcrCardAll.User
{
    /// <summary>图片列表 lvMain 的一行；状态、进度、错误和OSS名在显示后还会改变，绑定的行随之重绘</summary>
    public class ImageItem : INotifyPropertyChanged
    {
        /// <summary>
        /// These are plain auto-properties, so changing them after the row is bound does not update
        /// the display.
        /// </summary>
        public int Pid { get; set; }
        public int id { get; set; }
        public string FileName { get; set; }
        public string Picname { get; set; }
        public string Path { get; set; }
        public DateTime Creationtime { get; set; }
        public string DelFile { get; set; }
        public DateTime LastModified { get; set; }

        private double _value;
        public double Value
        {
            get => _value;
            // PropertyChanged fires only on a real change, so writing the same progress value
            // again does not redraw the row.
            set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
        }

        private string _ocrzt;
        public string Ocrzt
        {
            get => _ocrzt;
            set { if (_ocrzt != value) { _ocrzt = value; OnPropertyChanged(nameof(Ocrzt)); } }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            set { if (_errorMessage != value) { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); } }
        }

        private string _ossjpg;
        public string Ossjpg
        {
            get => _ossjpg;
            set { if (_ossjpg != value) { _ossjpg = value; OnPropertyChanged(nameof(Ossjpg)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is read once by ?. and runs on whichever thread set the property.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
