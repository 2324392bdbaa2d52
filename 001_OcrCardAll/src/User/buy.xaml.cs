/*
 * Shows the purchase window. On load it fetches the package list, fills the labels and a bound
 * list of radio options, keeps the package list in MemoryCache, and draws a payment QR code for a
 * default package. Clicking an option looks that package up in the cached list, shows its prices
 * and redraws the QR code for its pid. When the list or the QR code cannot be produced, the
 * purchase page opens in the system browser instead. A second panel shows a table of card prices
 * fetched from another URL.
 */
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.Caching;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using static QRCoder.QRCodeGenerator;

namespace OcrCardAll.User

{
    /// <summary>
    /// buy.xaml 的交互逻辑
    /// </summary>
    public partial class Buy : Window
    {
        /// <summary>
        /// Bound through DataContext = this; each entry becomes one radio option, filled in
        /// MainWindow_Loaded.
        /// </summary>
        public ObservableCollection<RadioButtonData> RadioItems { get; set; } = new ObservableCollection<RadioButtonData>();

        public Buy()
        {
            InitializeComponent();

            string jsurl = Data.siteurl + "user/pcapp/errlogtxt.php?buydj=ok&servername=" + Data.servername;
            // The response is discarded; only the request itself is made here.
            _ = GetCookie.HttpReturn(jsurl, Data.Cookie());

            // Package loading waits for Loaded, so the named controls exist before their Text is
            // set.
            this.Loaded += MainWindow_Loaded;
        }
        //选中单选按钮触发循环窗口二维码
        private void Radio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The package list comes from MemoryCache, not from the window, so a null here,
                // before MainWindow_Loaded has stored it, leads to BuyHtml.
                object cachedData = MemoryCache.Default.Get("myCachedData");
                Application.Current.Dispatcher.Invoke(() =>
               {
                   if (sender is RadioButton radioButton && cachedData != null)
                   {
                       // Tag must hold a boxed int pid; any other value throws
                       // InvalidCastException, which the catch turns into BuyHtml plus an error
                       // message.
                       int clickedRadio = (int)radioButton.Tag;
                       List<Item> taocanlist = (List<Item>)cachedData;
                       // Every item is scanned, so if several items share the pid, the last one's
                       // prices stay on screen.
                       foreach (Item item in taocanlist)
                       {
                           if (clickedRadio == item.Pid)
                           {
                               money.Text = item.Zj.ToString();
                               danjia.Text = item.Dj.ToString();
                           }
                       }
                       string ip = Cache.GetCache("ip");
                       // The pay URL carries the selected pid, the Mkey value and the cached ip;
                       // ip is empty if nothing was cached under "ip".
                       string urlcs = "pay/pay.html?pid=" + clickedRadio + "&mkey=" + Data.Mkey() + "&ip=" + ip + "&servername=" + Data.servername + "&pnameid=1&end=1";
                       string urlc = Data.siteurl + urlcs;
                       Qrcode(urlc);
                   }else
                   {
                       BuyHtml();
                   }
               });
            }
            catch (Exception ex)
            {
                BuyHtml();
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting DataContext to the window itself lets the XAML bind to RadioItems.
            this.DataContext = this;

            string jsonresponse = GetCookie.HttpReturn(Data.siteurl + "user/appm/buytaocanup.json", string.Empty);
            RootObject json = JsonConvert.DeserializeObject<RootObject>(jsonresponse);
            List<Item> jsonitems = json.Taoc;
            vip.Text = json.Denj + json.Vip;
            svip.Text = json.Svip;
            tongy.Text = json.Tongy;
            fap.Text = json.Fap + json.Shouf;
            // The entry lives for 100 hours. MemoryCache.Add does not replace an existing entry,
            // so reopening the window within that time keeps the first loaded list in the cache
            // even if the server sends a new one.
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(100)
            };
            MemoryCache.Default.Add("myCachedData", jsonitems, policy);
            foreach (Item item in jsonitems)
            {
                // For example, with Zj 30, Zb 300, Dj 0.1 and Rankstr "R", the option reads
                // 30元300个金币, then 1个金币=0.10元, then R, on three lines; F2 rounds Dj to two
                // decimals.
                string displayText = string.Format("{0}元{1}个金币\n1个金币={2:F2}元\n{3}",
                 item.Zj, item.Zb, item.Dj, item.Rankstr);

                // ShowCanvas is true only when Ad is non-empty, and Pid is what Radio_Click later
                // matches.
                RadioItems.Add(new RadioButtonData
                {
                    DisplayText = displayText,
                    Money = item.Money,
                    ShowCanvas = !string.IsNullOrEmpty(item.Ad),
                    AdText = item.Ad,
                    Pid = item.Pid,
                });
            }

            if (RadioItems.Count > 0)
            {
                RadioItems[0].IsSelected = true; // 让第一个项成为默认值
            }

            string ip = Cache.GetCache("ip");
            // Until an option is clicked, the QR code uses pid 3, whichever option is selected
            // first.
            string urlcs = "pay/pay.html?pid=3&mkey=" + Data.Mkey() + "&ip=" + ip + "&servername=" + Data.servername + "&pnameid=1&end=1"; //普通会员
            string urlc = Data.siteurl + urlcs;
            Qrcode(urlc);
        }
        private void Qrcode(string strCode)
        {
            try
            {
                //generate a QR code
                Pic.CreateFolder(Data.JmOcrFileLs());
                // Each call writes a new, randomly named JPEG into the folder from
                // Data.JmOcrFileLs, after Pic.CreateFolder for that folder.
                string outFilename = Path.Combine(Data.JmOcrFileLs(), MainClass.RandStr() + ".jpg");
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Error-correction level Q lets the code still be read with roughly a quarter of
                // its modules damaged.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(strCode, QRCodeGenerator.ECCLevel.Q);
                QRCoder.QRCode qRCode = new QRCoder.QRCode(qrCodeData);
                // The image uses 3 pixels per module, black on white; with no icon bitmap, the
                // icon size 15 and border 6 have no effect, and false leaves out the quiet zone
                // around the code.
                using (Bitmap qrCodeImage = qRCode.GetGraphic(3, System.Drawing.Color.Black, System.Drawing.Color.White, null, 15, 6, false))
                {
                    qrCodeImage.Save(outFilename, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                qRCode.Dispose();
                qrCodeData.Dispose();
                qrGenerator.Dispose();

                buyimg.Source = Pic.GetImage(outFilename);
                GC.SuppressFinalize(buyimg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                // Any failure while generating or loading the image sends the user to the buy page
                // in the browser instead.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainClass.OpenUrl(Data.otherLoginurl + "?tg=cs_buy&sheetname=" + Data.sheetname);
                }));
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        //购买会员
        private void BuyHtml_Click(object sender, RoutedEventArgs e)
        {
            BuyHtml();
        }
        private void BuyHtml()
        {
            // Runs through the dispatcher, so BuyHtml works from Radio_Click's catch as well as
            // from the button.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainClass.OpenUrl(Data.otherLoginurl + "pay/buy.bs/buyWin.html?tg=cs_buy&sheetname=" + Data.sheetname + "&mkey=" + Data.Mkey());
            }));
        }
        //拖动
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove is valid only while the left button is down, so other buttons are
                // ignored.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        //右上角按钮
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image thisimg = sender as System.Windows.Controls.Image;
                // Images are told apart by Tag: "close" calls GetCookie.UserIfoArray with the
                // current cookie and then closes the window, and any other tag minimizes it. A
                // sender that is not an Image gives a null reference, which is logged.
                if (thisimg.Tag.ToString() == "close")
                {
                    GetCookie.UserIfoArray(Data.Cookie(), true);
                    Close();
                }
                else
                {
                    this.WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        //账单表格
        private void BuyLine_Click(object sender, EventArgs e)
        {
            buymoney.Visibility = Visibility.Visible;
            // The grid is reloaded from the server on each click.
            dataGrid.ItemsSource = GetBuyLine();
        }
        public static List<BuyList.TableItem> GetBuyLine()
        {
            List<BuyList.TableItem> mo = new List<BuyList.TableItem>();
            try
            {
                string urlxc = Data.moneyurl;

                string moneyjson = GetCookie.HttpReturn(urlxc, "");

                BuyList money = JsonConvert.DeserializeObject<BuyList>(moneyjson);

                // Only CardBuyArr is used; the other three lists in BuyList are parsed but not
                // read here. A failed request or parse lands in the catch, and the method then
                // returns an empty list.
                mo.AddRange(money.CardBuyArr);
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            return mo;
        }
        private void CloseButton_Click(object sender, EventArgs e)
        {
            buymoney.Visibility = Visibility.Hidden;
        }
        public class BuyList
        {
            [JsonProperty("tabbuyarr")]
            public List<TableItem> TabBuyArr { get; set; }

            [JsonProperty("txtbuyarr")]
            public List<TableItem> TxtBuyArr { get; set; }

            [JsonProperty("redbuyarr")]
            public List<TableItem> RedBuyArr { get; set; }

            [JsonProperty("cardbuyarr")]
            public List<TableItem> CardBuyArr { get; set; }
            public class TableItem
            {
                [JsonProperty("format")]
                public string Format { get; set; } = "xlsx";

                [JsonProperty("money")]
                public int Money { get; set; } = 2;

                [JsonProperty("name")]
                public string Name { get; set; } = "";
            }

        }
        public class Item
        {
            [JsonProperty("dj")]
            public double Dj { get; set; }

            [JsonProperty("zj")]
            public int Zj { get; set; }

            [JsonProperty("money")]
            public int Money { get; set; }

            [JsonProperty("pid")]
            public int Pid { get; set; }  // 新增字段 Pid

            [JsonProperty("zs")]
            public int Zs { get; set; }

            [JsonProperty("zb")]
            public int Zb { get; set; }

            [JsonProperty("rankstr")]
            public string Rankstr { get; set; }

            [JsonProperty("ad")]
            public string Ad { get; set; }
        }

        public class RootObject
        {
            /// <summary>
            /// No JsonProperty here: Json.NET matches names case-insensitively, so a "taoc" field
            /// fills this list.
            /// </summary>
            public List<Item> Taoc { get; set; }

            [JsonProperty("denj")]
            public string Denj { get; set; }

            [JsonProperty("vip")]
            public string Vip { get; set; }

            [JsonProperty("svip")]
            public string Svip { get; set; }

            [JsonProperty("tongy")]
            public string Tongy { get; set; }

            [JsonProperty("fap")]
            public string Fap { get; set; }

            [JsonProperty("shouf")]
            public string Shouf { get; set; }
        }
        /// <summary>
        /// View data for one radio option, built from an Item in MainWindow_Loaded.
        /// </summary>
        public class RadioButtonData
        {
            public string DisplayText { get; set; }
            public int Money { get; set; }
            public bool IsSelected { get; set; }
            public bool ShowCanvas { get; set; }
            public string AdText { get; set; }
            public int Pid { get; set; }  // 新增字段 Pid
        }
    }
}
