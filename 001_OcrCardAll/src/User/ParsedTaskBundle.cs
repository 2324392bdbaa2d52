/*
 * Holds one parsed page of OCR tasks: the paging figures, the count for each status and the task
 * lists split by status. CurrentPage and TotalPage default to 1, PageLimit and PageSize to 20, and
 * every list stays null until it is assigned.
 */
using System.Collections.Generic;

namespace OcrCardAll.User
{
    /// <summary>
    /// 解析后的任务分页与分状态汇总
    /// </summary>
    internal class ParsedTaskBundle
    {
        public int CurrentPage { get; set; } = 1;
        public int TotalCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public int ProcessingCount { get; set; }
        public int PendingCount { get; set; }
        public int PageLimit { get; set; } = 20;
        public int PageSize { get; set; } = 20;
        public int TotalPage { get; set; } = 1;
        public List<OcrTaskItem> AllTasks { get; set; }
        public List<OcrTaskItem> SuccessTasks { get; set; }
        public List<OcrTaskItem> FailedTasks { get; set; }
        public List<OcrTaskItem> PendingTasks { get; set; }
        public List<OcrTaskItem> ProcessingTasks { get; set; }
    }

}
