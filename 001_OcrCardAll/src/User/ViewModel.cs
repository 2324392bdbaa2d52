using System;
using System.Collections.Generic;

namespace OcrCardAll.User
{
    /// <summary>“设置列”弹窗的数据上下文：结果表的每一列一个勾选项，已显示的列（Data.columnNameTrue）为选中</summary>
    public class ViewModel
    {
        public List<FilterOption> FilterOptions { get; } = new List<FilterOption>();

        public ViewModel()
        {
            // On failure the list keeps the options added so far and the error is only logged.
            try
            {
                using (var conn = SQLiteCalss.Open())
                {
                    foreach (string name in SQLiteCalss.GetColumns(conn, Data.TabName()))
                    {
                        // ID is never offered as a column to show.
                        if (name == "ID") continue;
                        // Shown columns are listed as [name], and the brackets keep [Name] from
                        // matching inside [FullName]. A null list means none are selected.
                        FilterOptions.Add(new FilterOption { Name = name, IsSelected = (Data.columnNameTrue ?? "").Contains("[" + name + "]") });
                    }
                }
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("ViewModel", ex)); }
        }
    }

    public class FilterOption
    {
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }
}
