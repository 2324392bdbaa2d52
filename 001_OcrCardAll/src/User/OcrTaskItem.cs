/*
 * Holds one OCR task row for WPF binding. Callers fill the plain properties, then
 * UpdateComputedProperties derives the success, processing, failed and pending flags, preview and
 * image availability, and the status text and color, and raises change notifications for all of
 * them at once. Download and import state is a separate three-value enum set through
 * UpdateDownloadState; its setter notifies the text and the CanDownload and CanImport flags that
 * depend on it. IsImported affects only the text and color shown for "completed".
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Linq;
using static OcrCardAll.User.MainClass;

namespace OcrCardAll.User
{
    /// <summary>OCR 识别任务列表数据模型</summary>
    public class OcrTaskItem : INotifyPropertyChanged
    {
        
        /// <summary>状态颜色</summary>
        private Brush _statusColor;
        public Brush StatusColor
        {
            get => _statusColor;
            // This is a reference comparison, and every brush from CreateFrozenBrush is a new
            // object, so each recompute raises StatusColor even when the color is unchanged.
            set { if (_statusColor != value) { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); } }
        }

        /// <summary>是否已导入</summary>
        private bool _isImported;
        public bool IsImported
        {
            get => _isImported;
            set
            {
                // This also raises StatusDisplay, but the text is rebuilt only by
                // UpdateComputedProperties, so call that after changing IsImported.
                if (_isImported != value) { _isImported = value; OnPropertyChanged(nameof(IsImported)); OnPropertyChanged(nameof(StatusDisplay)); }
            }
        }

        /// <summary>是否排队等待识别</summary>
        public bool IsPending { get; set; }
        /// <summary>
        /// Auto-properties like these raise no notifications themselves; the bulk raises at the end
        /// of UpdateComputedProperties refresh bindings to Status, Filename, Url, ErrorInfo and
        /// RetTapText.
        /// </summary>
        public int Id { get; set; }
        public string BatchId { get; set; }
        public string Status { get; set; }
        public string Filename { get; set; }
        public string Url { get; set; }
        public string ErrorInfo { get; set; }
        public string CreatedAt { get; set; }
        public string CreatedAtRaw { get; set; }
        public string OffceType { get; set; }
        public string StatusStr { get; set; }
        public string RetTapText { get; set; }
        public string JpgUrl { get; set; }
        public string Ossjpg { get; set; }

        public bool IsSuccess { get; set; }
        public bool IsProcessing { get; set; }
        public bool IsFailed { get; set; }

        public bool CanPreview { get; set; }
        public bool HasJpg { get; set; }

        public string StatusDisplay { get; set; }

        /// <summary>识别进度百分比 0~100</summary>
        private int _progress;
        public int Progress
        {
            get => _progress;
            set { if (_progress != value) { _progress = value; OnPropertyChanged(nameof(Progress)); } }
        }

        public void UpdateComputedProperties()
        {
            // 更新计算属性（每次数据变化时调用）
            IsSuccess = (Status == "completed" || Status == "success" || Progress >= 100) && !string.IsNullOrEmpty(Url);
            IsProcessing = Status == "processing" || RetTapText == "重试中...";
            IsFailed = Status == "failed" || Status == "timeout";
            IsPending = Status == "pending";

            if (IsSuccess)
            {
                // Path.GetExtension returns null for a null Filename, which gives "";
                // "Report.XLSX" yields "xlsx", so CanPreview is true.
                string ext = System.IO.Path.GetExtension(Filename)?.TrimStart('.')?.ToLower() ?? "";
                CanPreview = new[] { "xlsx", "xls", "docx", "doc" }.Contains(ext);
            }
            else
            {
                CanPreview = false;
            }

            HasJpg = !string.IsNullOrEmpty(JpgUrl);

            // 状态显示与颜色
            if (Status == "completed")
            {
                // 已导入 → 绿色，未导入 → 红色
                StatusColor = IsImported
                    ? Brushes.Green
                    : Brushes.Red;
                var successText = $"成功";
                StatusDisplay = IsImported ? successText + " (已导)" : successText + " (未导)";
            }
            else if (Status == "pending")
            {
                // Branches are checked in order: "pending" is shown even when RetTapText holds the
                // retry text, and "success" reaches the last branch and shows StatusStr.
                StatusColor = CreateFrozenBrush(122, 122, 122);
                StatusDisplay = "排队中，待识别";   // #7a7a7a
            }
            else if (Status == "processing" || RetTapText == "重试中...")
            {
                StatusColor = CreateFrozenBrush(196, 111, 26);
                StatusDisplay = "识别中...";        // #c46f1a
            }
            else if (Status == "failed")
            {
                StatusColor = CreateFrozenBrush(194, 61, 46);
                var baseText = "失败";
                var err = ErrorInfo ?? "";
                // A 25-character error keeps its first 20 characters plus an ellipsis; a null or
                // empty error shows only the base text.
                if (err.Length > 20) err = err.Substring(0, 20) + "…";  // 最多 20 字符
                StatusDisplay = string.IsNullOrEmpty(err) ? baseText : $"{baseText} ({err})";    // #c23d2e
            }
            else if (Status == "timeout")
            {
                StatusColor = CreateFrozenBrush(91, 76, 140);
                StatusDisplay = "超时";             // #5b4c8c
            }
            else
            {
                StatusColor = CreateFrozenBrush(30, 123, 72);
                // Any status not matched above, including null, shows StatusStr, or "未知" when that
                // is null.
                StatusDisplay = StatusStr ?? "未知"; // #1e7b48（fallback 回退）
            }

            // 触发相关属性更新
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(IsSuccess));
            OnPropertyChanged(nameof(IsProcessing));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(IsPending));
            OnPropertyChanged(nameof(CanPreview));
            OnPropertyChanged(nameof(HasJpg));
            OnPropertyChanged(nameof(RetTapText));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ErrorInfo));
            OnPropertyChanged(nameof(Filename));
            OnPropertyChanged(nameof(Url));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>创建冻结的纯色 Brush</summary>
        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, so it can be shared across threads and WPF does
            // no change tracking for it.
            brush.Freeze();
            return brush;
        }

        // ==================== 下载/导入状态 ====================

        /// <summary>三态枚举：下载/导入状态</summary>
        public enum OcrDownloadState
        {
            NotDownloaded,            // 网页下载状态：未下载
            DownloadedNotImported,    // 网页下载状态：已下载未导入
            DownloadedAndImported     // 网页下载状态：已下载且已导入
        }

        /// <summary>
        /// NotDownloaded is the starting state, so CanDownload is true for a new item.
        /// </summary>
        private OcrDownloadState _downloadState = OcrDownloadState.NotDownloaded;
        public OcrDownloadState DownloadState
        {
            get => _downloadState;
            set
            {
                if (_downloadState != value)
                {
                    _downloadState = value;
                    OnPropertyChanged(nameof(DownloadState));
                    OnPropertyChanged(nameof(DownloadStateText));
                    OnPropertyChanged(nameof(CanDownload));
                    OnPropertyChanged(nameof(CanImport));
                }
            }
        }

        /// <summary>状态描述文本（用于 ListBox 状态列显示）</summary>
        public string DownloadStateText
        {
            get
            {
                switch (DownloadState)
                {
                    case OcrDownloadState.NotDownloaded:
                        return "未下载";
                    case OcrDownloadState.DownloadedNotImported:
                        return "已下载未导入";
                    case OcrDownloadState.DownloadedAndImported:
                        return "已下载并导入";
                    default:
                        // This is reached only for values outside the three named members, such as
                        // an integer cast to the enum.
                        return "";
                }
            }
        }

        /// <summary>是否允许下载（仅未下载状态可下载）</summary>
        public bool CanDownload => DownloadState == OcrDownloadState.NotDownloaded;
        /// <summary>是否允许导入（仅已下载未导入状态可导入）</summary>
        public bool CanImport => DownloadState == OcrDownloadState.DownloadedNotImported;

        /// <summary>根据检测结果更新下载状态</summary>
        public void UpdateDownloadState(bool hasLocalFile, bool hasImported)
        {
            // Import takes precedence: hasLocalFile false with hasImported true still gives
            // DownloadedAndImported. Assigning the current state raises nothing, because the
            // setter compares first.
            if (hasImported)
                DownloadState = OcrDownloadState.DownloadedAndImported;
            else if (hasLocalFile)
                DownloadState = OcrDownloadState.DownloadedNotImported;
            else
                DownloadState = OcrDownloadState.NotDownloaded;
        }
    }

}
