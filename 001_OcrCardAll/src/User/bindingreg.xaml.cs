/*
 * Opens a window whose browser control wb shows the page at the URL given to the constructor, and
 * logs any navigation error instead of throwing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace OcrCardAll.User

{
    /// <summary>
    /// bindingreg.xaml 的交互逻辑
    /// </summary>
    public partial class Bindingreg : Window
    {
        public Bindingreg(string url)
        {
            InitializeComponent();
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    wb.Navigate(url);
                }));
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
    }
}
