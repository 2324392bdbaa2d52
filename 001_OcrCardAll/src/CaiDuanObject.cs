/*
 * Loads the menu of output formats from the server and keeps the JSON in Cache under the key
 * "caiduanjson". It uses that JSON to fill a combo box with either the bill list or the card list,
 * and to turn a format code back into its display name. Both methods share the same cache entry:
 * whichever runs first makes the request, and the other reuses the stored text. An empty stored
 * result makes the next call request again.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using OcrCardAll.User;
using System.Windows;
using System.Windows.Controls;

namespace OcrCardAll
{
    internal class CaiDuanObject
    {
        /// <summary>
        /// One menu entry; Format holds the code that GetFormatDisplayName matches against, and
        /// Name is the text returned for it.
        /// </summary>
        public class Item
        {
            [JsonProperty("format")]
            public string Format { get; set; }
            [JsonProperty("tag")]
            public string Tag { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
        }

        public class CaiDuan
        {
            [JsonProperty("cardbuyArr")]
            public List<Item> CardbuyArr { get; set; }
            [JsonProperty("billArr")]
            public List<Item> BillArr { get; set; }
        }
        /// <summary>
        /// 获取菜单
        /// </summary>
        public static void GetCaiDuan(ComboBox format)
        {
            string result = Cache.GetCache("caiduanjson");
            // An empty or missing cache entry triggers the request, and the response is cached
            // even when it is empty.
            if (result == "" || result == null)
            {
                string caidanurl = Data.siteurl + "user/publicClass/getCaiDan.json?servername=" + Data.servername;
                result = GetCookie.HttpReturn(caidanurl, "");
                Cache.UpdateContent("caiduanjson", result);
            }
            // A failed request leaves the result empty, which gives no menu; the boxes then stay
            // empty.
            CaiDuan caiduan = JsonConvert.DeserializeObject<CaiDuan>(result) ?? new CaiDuan();
            List<Item> formatArr = new List<Item>();
            if (format != null)
            {
                // The list is picked by the control's name: only a box named "outformatBill" gets
                // the bill list, and every other box gets the card list.
                if (format.Name == "outformatBill")
                {
                    formatArr = caiduan.BillArr;
                }
                else
                {
                    formatArr = caiduan.CardbuyArr;
                }
                // ItemsSource is set through the dispatcher, so this method can be called from a
                // worker thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (format.ItemsSource is System.Collections.Specialized.INotifyCollectionChanged)
                    {
                        formatArr?.Clear();
                    }
                    format.ItemsSource = formatArr;
                }));
            }

        }

        /// <summary>
        /// 根据format代码获取name
        /// </summary>
        public static string GetFormatDisplayName(string formatCode)
        {
            // A null or empty code returns the fixed unknown label without touching the cache or
            // the network.
            if (string.IsNullOrEmpty(formatCode))
                return "未知";

            string result = Cache.GetCache("caiduanjson");
            if (string.IsNullOrEmpty(result))
            {
                string caidanurl = Data.siteurl + "user/publicClass/getCaiDan.json?servername=" + Data.servername;
                result = GetCookie.HttpReturn(caidanurl, "");
                Cache.UpdateContent("caiduanjson", result);
            }

            // Without menu data, the code itself is returned as the display name.
            if (string.IsNullOrEmpty(result))
                return formatCode;

            CaiDuan caiduan = JsonConvert.DeserializeObject<CaiDuan>(result);
            List<Item> allFormats = new List<Item>();

            // Card entries are added before bill entries, so if both lists hold the same format
            // code, FirstOrDefault returns the card entry's name.
            if (caiduan.CardbuyArr != null)
                allFormats.AddRange(caiduan.CardbuyArr);
            if (caiduan.BillArr != null)
                allFormats.AddRange(caiduan.BillArr);

            var format = allFormats.FirstOrDefault(item => item.Format == formatCode);
            // No match, or a match whose Name is null, falls back to the code; for example, a code
            // absent from both lists comes back unchanged.
            return format?.Name ?? formatCode;
        }
    }
}
