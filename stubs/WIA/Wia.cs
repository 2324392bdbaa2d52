// Stand-in for Windows Image Acquisition 2.0 (Interop.WIA): there is no scanner device here, so
// ShowAcquireImage "acquires" a blank white A4 page at 150 dpi, which ImageFile.SaveFile writes as a JPEG,
// and the program's scan job goes on with it.
using System.Drawing;
using System.Drawing.Imaging;

namespace WIA
{
    public enum WiaDeviceType { ScannerDeviceType = 1 }

    public enum WiaImageIntent { TextIntent = 4 }

    public enum WiaImageBias { MaximizeQuality = 131072 }

    public class ImageFile
    {
        public void SaveFile(string Filename)
        {
            using (var bmp = new Bitmap(1240, 1754))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                bmp.Save(Filename, ImageFormat.Jpeg);
            }
        }
    }

    public class CommonDialogClass
    {
        public ImageFile ShowAcquireImage(WiaDeviceType DeviceType, WiaImageIntent Intent, WiaImageBias Bias,
            string FormatID, bool AlwaysSelectDevice, bool UseCommonUI, bool CancelError)
        {
            return new ImageFile();
        }
    }
}
