namespace OcrCardAll.User
{
    /// <summary>一次识别任务状态查询的结果（null 表示重试）</summary>
    public class ProcessResult
    {
        public int TaskId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Success is a separate flag here and is not derived from Status.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int Progress { get; set; }
        public string BatchId { get; set; }
        public string FileUrl { get; set; }
    }
}
