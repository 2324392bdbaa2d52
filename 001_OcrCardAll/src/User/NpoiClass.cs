/*
 * Turns OCR results held as JSON into Excel workbooks through NPOI, using XSSF for .xlsx and HSSF
 * for any other extension. Invoice results go through InBdFpData2ExcelV20, which loads an existing
 * file or creates two sheets. It then hands the invoice object to InTitelsData1 and the goods list
 * to InTitelsDataN. Both route each key/value pair through InExcelWord and InExcelBase64orWord,
 * which match keys against the header row and turn base64 values into embedded pictures. Card
 * results go through ExportCardExcel or its async form, which write one row per JSON object into a
 * fresh .xlsx while reporting progress. Smaller helpers save base64 files, turn English or Korean
 * dates into yyyyMMdd and crop a region of the cached upload into base64.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;


namespace OcrCardAll.User
{
    /// <summary>
    /// Every member is static and no field is declared, so calls share nothing but the files they
    /// read and write and the values they take from Data and Cache.
    /// </summary>
    class NpoiClass
    {
       

        /// <summary>
        /// Decodes base64 text and writes it to psFileName, first creating the folder and deleting
        /// any existing file so that only the new bytes remain. Invalid base64 or a folder that
        /// cannot be created shows a message and stops before anything is deleted. Any exception,
        /// such as one from a bad path, is logged with the file name instead of being thrown.
        /// </summary>
        public static void Base64SaveFile(string psContent, string psFileName)
        {
            try
            {
                if (psContent == "" || psFileName == "")
                {
                    MainClass.InfoMsn("空字符，请联系" + Data.sheetname + "解决！");
                }

                // The trailing backslash turns the file path into its folder path, e.g.
                // C:\out\a.png gives C:\out\.
                string psFilePath = Path.GetDirectoryName(psFileName) + "\\";
                bool bRt = Pic.CreateFolder(psFilePath);


                // This check runs before the delete below, so an invalid string leaves any
                // existing file untouched.
                if (MainClass.IsBase64Formatted(psContent) == false)
                {
                    MainClass.InfoMsn("非法字符串，请联系" + Data.sheetname + "解决！");
                    return;
                }


                // The folder result is tested only after the base64 check, so an invalid string
                // reports its own message even when the folder also failed.
                if (bRt == false)
                {
                    MainClass.InfoMsn("保存文件失败，请确认该目录是否有写入权限！");
                    return;
                }

                //先删除已有文件，再建立新文件  
                Pic.DeleteFile(psFileName);

                // Convert.FromBase64String throws FormatException on malformed input, and the
                // catch below logs it.
                byte[] bytes = Convert.FromBase64String(psContent);

                Pic.WriterByteFile(psFileName, bytes);

            }
            catch (Exception err)
            {
                //当图片文件路径不存在，或是图片文件名中含有不合格的文件名称时会出现异常  
                MainClass.WriteLog(MainClass.GetErrLog(psFileName, err));
            }

        }

        /// <summary>
        /// Creates an empty .xls workbook and fills its document and summary properties from Data
        /// values, with the creation time set to two months before now. If an exception occurs
        /// after the workbook exists, it is logged and the workbook is still returned with whatever
        /// properties were already set. The result is null only when construction itself failed.
        /// </summary>
        public static HSSFWorkbook SetxlsFile()          //设置属性字段xls

        {
            HSSFWorkbook workbook = null;
            NPOI.HPSF.DocumentSummaryInformation dsi = null;
            NPOI.HPSF.SummaryInformation si = null;
            try
            {
                workbook = new HSSFWorkbook();
                dsi = NPOI.HPSF.PropertySetFactory.CreateDocumentSummaryInformation();
                dsi.Company = Data.company;
                dsi.Category = Data.sheetname;
                dsi.Manager = Data.sheetname;
                workbook.DocumentSummaryInformation = dsi;

                si = NPOI.HPSF.PropertySetFactory.CreateSummaryInformation();
                si.Subject = Data.winTitle;
                si.Title = "PDF/图片/PPT等转为excel、word";
                si.ApplicationName = Data.company;
                si.Author = Data.company;
                si.LastAuthor = Data.company;
                si.Comments = Data.sheetname;
                si.CreateDateTime = DateTime.Now.AddMonths(-2);
                workbook.SummaryInformation = si;
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }

            return workbook;
        }
        /// <summary>
        /// Does the same as SetxlsFile for .xlsx: it builds a new XSSFWorkbook whose core
        /// properties come from Data, with the creation time set to now. Errors are logged, and the
        /// partly filled workbook, or null, is returned.
        /// </summary>
        public static XSSFWorkbook SetxlsFileX()      //设置属性字段xlsx
        {
            XSSFWorkbook workbook = null;
            try
            {
                workbook = new XSSFWorkbook();
                var properties = workbook.GetProperties();
                properties.CoreProperties.Creator = Data.company;
                properties.CoreProperties.Created = DateTime.Now;
                properties.CoreProperties.Subject = Data.winTitle;
                properties.CoreProperties.Keywords = Data.winTitle;
                properties.CoreProperties.Identifier = Data.winTitle;
                properties.CoreProperties.Description = "PDF/图片/PPT等转为excel、word";
                properties.CoreProperties.Title = Data.winTitle;
                properties.CoreProperties.Revision = Data.winTitle;
                properties.CoreProperties.ContentStatus = Data.winTitle;
                properties.CoreProperties.Category = Data.sheetname;
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
            return workbook;
        }

        /// <summary>  
        /// 计算列宽、行高与起始列  
        /// </summary> 
        /// 
        public static int[] SetHeightWidth(string type, int maxncount, int maxcol = 0)
        {
            // Returns {width, height, start column} in that order. Types "str" and "tites" force
            // the column to 9. Only "str" gets height 2560; every other type gets 256 * 13 = 3328,
            // and the column stays as passed.
            int maxwidth = 0;
            int maxheight = 0;

            if (type == "str" || type == "tites")
            {
                maxcol = 9;
            }

            if (type == "str")
            {
                maxheight = 2560;
            }
            else
            {
                maxheight = 256 * 13;
            }

            // Width grows by 300 per counted character and is capped at 10000: 10 gives 3000,
            // while 40 would give 12000 and is cut to 10000.
            maxwidth = maxncount * 15 * 20;
            if (maxwidth > 10000)
            {
                maxwidth = 10000;
            }

            int[] newxy = { maxwidth, maxheight, maxcol }; ;
            return newxy;


        }

        /// <summary>
        /// 导出数据到EXCEL And  base64 pic
        /// </summary>
        public static void ImportCardExcel(string filename, JArray rowarr)
        {
            if (FileStatus.FileIsOpen(filename) == 1)
            {
                MainClass.InfoMsn("请先关闭已已打开的文档!");
                return;
            }
            IWorkbook workbook = null;
            ISheet sheet = null;
            int bowid = 0;
            string extension = Path.GetExtension(filename).ToLower();
            try
            {
                if (extension == ".xlsx") workbook = NpoiClass.SetxlsFileX();
                else workbook = NpoiClass.SetxlsFile();
                JObject json1 = new JObject();
                foreach (JObject item in rowarr)
                {
                    foreach (JProperty property in item.Properties())
                    {
                        json1.Add(property.Name, property.Value);
                    }
                }

                //文件存在
                if (File.Exists(filename))
                {
                    Dictionary<int, int> dict = new Dictionary<int, int>();
                    Dictionary<IWorkbook, Dictionary<int, int>> getExcelAllbowid = GetExcelBowidCount(filename);
                    foreach (KeyValuePair<IWorkbook, Dictionary<int, int>> kvpworkbook in getExcelAllbowid)
                    {
                        workbook = kvpworkbook.Key;
                        dict = kvpworkbook.Value;
                        foreach (KeyValuePair<int, int> kvp in dict)
                        {
                            bowid = kvp.Key;
                        }
                    }
                    sheet = workbook.GetSheetAt(0);

                }
                else   //文件不存在
                {
                    sheet = workbook.CreateSheet(Data.sheetname);
                }

                using (File.OpenWrite(filename))
                {

                }
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
                Console.WriteLine("ex:", err);
            }
        }

        /// <summary>
        /// Writes one JSON value into column colid1 of row. Null gives an empty cell, and base64
        /// text becomes a picture anchored in that column (the PNG path for .xlsx, the JPEG path
        /// otherwise). A number becomes a numeric cell, and anything else is stored as text. The
        /// cell is created first in every case, so a picture column still holds an empty cell under
        /// the image.
        /// </summary>
        public static void InExcelBase64orWord(string base64orWord,IWorkbook iworkbook, ISheet sheet, IRow row, string extension, int colid1)
        {
            try
            {

                
                ICell cell = row.CreateCell(colid1);
                if (base64orWord == null)
                {
                    cell.SetCellValue(string.Empty);
                    return;
                }

                if (MainClass.IsBase64Formatted(base64orWord))
                {

                    if (extension == ".xlsx") InBase64ToJpgXlsx(base64orWord, iworkbook, sheet, colid1);
                    else InBase64ToJpgXls(base64orWord, iworkbook, sheet, row, colid1);

                }
                else
                {
                    base64orWord = base64orWord.ToString();
                    if (MainClass.IsNumber(base64orWord))
                    {
                        double val1 = Convert.ToDouble(base64orWord);
                        int baseLen = base64orWord.Length;
                        // A double keeps only about 15 significant digits, so longer numeric
                        // strings stay text. For example, "123.5" is stored as the number 123.5,
                        // but an 18-digit ID keeps every digit as text.
                        if (baseLen > 15) cell.SetCellValue(base64orWord);
                        else cell.SetCellValue(val1);
                    }
                    else
                    {
                        cell.SetCellValue(base64orWord);
                    }
                }
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
        }

        /// <summary>
        /// Writes one JSON object as a single data row. When sheetname equals Data.sheetname the
        /// whole object is used; otherwise its child under that key (by default "fpword") is used.
        /// baseRow is the sheet's last row index: below 1 means a fresh sheet, so header row 0 and
        /// data row 1 are created. Otherwise the existing header is read and the row goes to
        /// baseRow + 1, e.g. last row 4 puts the data in row 5.
        /// </summary>
        public static void InTitelsData1(ISheet sheet, JObject json1, string sheetname = "fpword", int baseRow = 0,IWorkbook iworkbook = null, string extension = "")
        {
            int newRowid = 0;
            IRow row_title = null;
            IRow row_data = null;
            int getSheetColCount = 0;
            Dictionary<int, Dictionary<int, string>> getTitleExcel = new Dictionary<int, Dictionary<int, string>>();
            HashSet<string> getTitleTmpArr1 = new HashSet<string>();
            JObject cellarr = null;
            try
            {

                if (sheetname == Data.sheetname)
                {
                    cellarr = json1;
                }
                else
                {
                    cellarr = (JObject)json1[sheetname];
                }

                if (baseRow < 1)
                {
                    row_title = sheet.CreateRow(0);
                    newRowid = 1;
                }
                else
                {
                    row_title = sheet.GetRow(0);
                    newRowid = (baseRow + 1);

                    getTitleExcel = GetExcelTitle(sheet);
                    // GetExcelTitle keys its single entry by the header's LastCellNum, so this is
                    // the last used header column. A header of 6 cells gives 5, and InExcelWord
                    // then puts the first unseen title at column 6.
                    getSheetColCount = getTitleExcel.Keys.First()-1;
                    getTitleTmpArr1 = DictToHashSet(getTitleExcel); // 批量使用
                }
                row_data = sheet.CreateRow(newRowid);
                InExcelWord(cellarr, getTitleTmpArr1,row_title, row_data, baseRow, getSheetColCount,iworkbook, sheet, extension);
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
        }
        /// <summary>
        /// Writes each element of the array under sheetname (by default "goods") as its own data
        /// row. On a fresh sheet (baseRow below 1), element i goes to row i + 1 with the headers in
        /// row 0. On an existing sheet the header is read once before the loop and element i goes
        /// to baseRow + 1 + i, e.g. last row 7 and three goods give rows 8, 9 and 10.
        /// </summary>
        public static void InTitelsDataN(ISheet sheet, JObject arr, string sheetname = "goods", int baseRow = 0)
        {
            int newRowid = 0;
            int rowid = 0;
            IRow row_title = null;
            IRow row_data = null;
            int getSheetColCount = 0;
            Dictionary<int, Dictionary<int, string>> getTitleExcel = new Dictionary<int, Dictionary<int, string>>();
            HashSet<string> getTitleTmpArr1 = new HashSet<string>();
            try
            {

                if (baseRow > 0)
                {
                    getTitleExcel = GetExcelTitle(sheet);
                    getSheetColCount = getTitleExcel.Keys.First()-1;
                    getTitleTmpArr1 = DictToHashSet(getTitleExcel); // 批量使用
                }

                JArray cellarr = (JArray)arr[sheetname];
                for (int i = 0; i < cellarr.Count; i++)
                {

                    string tmp1 = cellarr[i].ToString();
                    // Each element is re-parsed from its JSON text so that InExcelWord receives a
                    // JObject; a non-object element makes the cast throw, and the catch logs it
                    // and ends the loop.
                    JObject cellarr1 = (JObject)JsonConvert.DeserializeObject(tmp1);

                    if (baseRow < 1)
                    {
                        row_title = sheet.CreateRow(0);
                        newRowid = i + 1;
                    }
                    else
                    {
                        row_title = sheet.GetRow(0);
                        newRowid = (baseRow + 1 + i);
                    }
                    row_data = sheet.CreateRow(newRowid);
                    InExcelWord(cellarr1, getTitleTmpArr1,row_title, row_data, baseRow, getSheetColCount);
                }

            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
        }

        /// <summary>
        /// Places every key/value pair of cellarr into the header row and the data row. On a fresh
        /// sheet (baseRow below 1), keys become headers from column 0 in order and each value goes
        /// under its key. On an existing sheet, a key already in gettitarr is written under its
        /// header. An unknown key gets a new header after getexcelColcount, counted up by ncount9:
        /// with last column 5, the first two unknown keys land in columns 6 and 7.
        /// </summary>
        public static void InExcelWord(JObject cellarr, HashSet<string> gettitarr, IRow rowtitle, IRow row, int baseRow, int getexcelColcount,IWorkbook iworkbook = null, ISheet sheet = null, string extension = "")
        {
            string title1 = "";
            string value1 = "";
            try
            {
                int count9 = -1;
                int ncount9 = 0;
                foreach (var kvp in cellarr)
                {
                    count9++;
                    title1 = kvp.Key.ToString();
                    value1 = kvp.Value.ToString();

                    if (baseRow < 1)
                    {
                        rowtitle.CreateCell(count9).SetCellValue(title1);
                        InExcelBase64orWord(value1, iworkbook, sheet, row, extension, count9);
                    }
                    else
                    {
                        if (!gettitarr.Contains(title1))
                        {
                            ncount9++;
                            int count99 = ncount9 + getexcelColcount;
                            rowtitle.CreateCell(count99).SetCellValue(title1);
                            InExcelBase64orWord(value1, iworkbook, sheet, row, extension, count99);
                        }
                        else
                        {
                            int colsid = -1;
                            // Every header cell is scanned rather than stopping at the first
                            // match, so each duplicate header title receives the value.
                            foreach (ICell titlecell in rowtitle.Cells)
                            {
                                if (titlecell.StringCellValue == title1)
                                {

                                    colsid = titlecell.ColumnIndex;
                                    InExcelBase64orWord(value1, iworkbook, sheet, row, extension, colsid);
                                }

                            }
                        }

                    }
                }

            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
        }
        /// <summary>
        /// Appends one recognized invoice to filename; josnstr is parsed, and its jsonkey child
        /// must hold an "fpword" object and a "goods" array. For an existing file, the workbook is
        /// loaded and the last row indexes of sheets 0 and 1 tell the two writers where to append.
        /// For a new file, the sheets 发票信息 and 商品信息 are created. The whole workbook is then written
        /// back to filename, and an open file only shows a message.
        /// </summary>
        public static void InBdFpData2ExcelV20(string filename, string josnstr, string jsonkey)
        {
            if (FileStatus.FileIsOpen(filename) == 1)
            {
                MainClass.InfoMsn("请先关闭已已打开的文档!");
                return;
            }
            IWorkbook workbook = null;
            ISheet sheet = null;
            ISheet sheet1 = null;
            int bowid = 0;
            int goodscolid = 0;
            string extension = Path.GetExtension(filename).ToLower();
            try
            {
                if (extension == ".xlsx") workbook = NpoiClass.SetxlsFileX();
                else workbook = NpoiClass.SetxlsFile();

                // Text that is not a JSON object makes this cast throw; the catch below logs it
                // and the file is not written.
                JObject datajson = (JObject)JsonConvert.DeserializeObject(josnstr);
                JObject cellarr = (JObject)datajson[jsonkey];


                //文件存在
                if (File.Exists(filename))
                {
                    Dictionary<int, int> dict = new Dictionary<int, int>();
                    // Passing 1 as the second index makes the returned pair hold both last row
                    // numbers: the key for the invoice sheet and the value for the goods sheet.
                    // The workbook read from disk replaces the one built above, so document
                    // properties are set only on new files.
                    Dictionary<IWorkbook, Dictionary<int, int>> getExcelAllbowid = GetExcelBowidCount(filename,0,1);
                    foreach (KeyValuePair<IWorkbook, Dictionary<int, int>> kvpworkbook in getExcelAllbowid)
                    {
                        workbook = kvpworkbook.Key;
                        dict = kvpworkbook.Value;
                        foreach (KeyValuePair<int, int> kvp in dict)
                        {
                            bowid = kvp.Key;
                            goodscolid = kvp.Value;
                        }
                    }
                    // Sheet 0 holds the invoice fields and sheet 1 the goods, in the same order as
                    // the sheets created for a new file.
                    sheet = workbook.GetSheetAt(0);
                    sheet1 = workbook.GetSheetAt(1);


                    InTitelsData1(sheet, cellarr, "fpword", bowid, workbook, extension);
                    InTitelsDataN(sheet1, cellarr, "goods", goodscolid);
                }
                else
                {
                    sheet = workbook.CreateSheet("发票信息");
                    sheet1 = workbook.CreateSheet("商品信息");

                    InTitelsData1(sheet, cellarr, "fpword", 0, workbook, extension);
                    InTitelsDataN(sheet1, cellarr, "goods", 0);
                }

                // FileMode.Create truncates the old file, so no stale bytes remain at the end.
                using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    // The write comes only after both sheets are filled, so an exception thrown
                    // before this point leaves the file on disk unchanged.
                    workbook.Write(stream);
                    //文件保存  
                }
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
        }



        /// <summary>
        /// Reads header row 0 into a map of column index to cell text, with null for missing cells.
        /// The map is returned as the single value of a dictionary keyed by the row's LastCellNum,
        /// one past the last used column. On error it is logged and an empty dictionary comes back,
        /// which makes the callers' Keys.First() throw into their own catch.
        /// </summary>
        public static Dictionary<int, Dictionary<int, string>> GetExcelTitle(ISheet sheet)
        {
            Dictionary<int, Dictionary<int, string>> bowCol1 = new Dictionary<int, Dictionary<int, string>>();
            Dictionary<int, string> cellInfo = new Dictionary<int, string>();
            try
            {
                IRow row = sheet.GetRow(0);
                int cellCount = row.LastCellNum;

                if (row != null)
                {
                    for (int j = 0; j < cellCount; j++)
                    {
                        ICell cell = row.GetCell(j);
                        string value = cell?.ToString();
                        cellInfo.Add(j, value);
                    }
                    bowCol1.Add(cellCount, cellInfo);
                }
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
            return bowCol1;
        }

        /// <summary>
        /// Flattens every header text into a set for membership tests in InExcelWord. Repeated
        /// titles collapse into one entry, and missing header cells add a single null.
        /// </summary>
        public static HashSet<string> DictToHashSet(Dictionary<int, Dictionary<int, string>> getExcelTitle)
        {
            HashSet<string> tmptit = new HashSet<string>();
            foreach (var col in getExcelTitle.Values)
            {
                foreach (var keys in col.Values)
                {
                    tmptit.Add(keys);
                }
            }
            return tmptit;
        }

        /// <summary>
        /// Opens filename as XSSF or HSSF by extension and reports the LastRowNum (zero-based index
        /// of the last row) of sheetindex1, and of sheetindex2 when that index is above 0. The
        /// result is a one-entry dictionary of workbook → {last row 1 → last row 2}, so callers get
        /// the loaded workbook and both counts in one value. The second count stays 0 when
        /// sheetindex2 is 0, and a missing file returns null.
        /// </summary>
        public static Dictionary<IWorkbook, Dictionary<int, int>> GetExcelBowidCount(string filename, int sheetindex1 = 0,int sheetindex2 = 0)
        {

            IWorkbook workbook = null;
            Stream fs = null;
            int bowid1 = 0;
            int bowid2 = 0;
            if (!File.Exists(filename)) return null;
            fs = Pic.FileToStream(filename);
            string extension = Path.GetExtension(filename).ToLower();
            if (extension == ".xlsx") workbook = new XSSFWorkbook(fs);
            else workbook = new HSSFWorkbook(fs);

            ISheet sheet1 = workbook.GetSheetAt(sheetindex1);
            bowid1 = sheet1.LastRowNum;

            if (sheetindex2 > 0)
            {
                ISheet sheet2 = workbook.GetSheetAt(sheetindex2);
                bowid2 = sheet2.LastRowNum;
            }
            Dictionary<IWorkbook, Dictionary<int, int>> dictfpword = new Dictionary<IWorkbook, Dictionary<int, int>>();
            var dictfpbowid = new Dictionary<int, int>();
            dictfpbowid.Add(bowid1, bowid2);

            dictfpword.Add(workbook, dictfpbowid);

            return dictfpword;
        }
        //image
        public static void InBase64ToJpgXls(string base64Image,IWorkbook workbook, ISheet sheet, IRow row,int col1)
        {
            int rowid1 = 0;
            int rowid2 = 0;
            int col2 = 0;
            int lastrow1 = 0;

            // Embeds the base64 image bytes as a JPEG picture in an .xls sheet at column col1,
            // spanning one column and one row.
            if (!MainClass.IsBase64Formatted(base64Image)) return;
            try
            {
                byte[] imgBytes = Convert.FromBase64String(base64Image);
                int pictureIndex = workbook.AddPicture(imgBytes, PictureType.JPEG);
                IDrawing drawing = sheet.CreateDrawingPatriarch();

                // Row height is in twips (1/20 point), so 1000 makes the row 50 points high.
                row.Height = (short)1000;
                lastrow1 = sheet.LastRowNum;
                // The picture anchors at the sheet's last row: LastRowNum 5 anchors rows 5 to 6,
                // while 0 or 1 puts it at rows 1 to 2, just under the header.
                if (lastrow1 > 1)
                {
                    rowid1 = lastrow1;
                    rowid2 = lastrow1 + 1;
                }
                else
                {
                    rowid1 = 1;
                    rowid2 = 2;
                }

                col2 = col1 + 1;

                

                IClientAnchor at = workbook.GetCreationHelper().CreateClientAnchor();
                at.Col1 = col1;
                at.Col2 = col2;
                at.Row1 = rowid1;
                at.Row2 = rowid2;
                IPicture pic = drawing.CreatePicture(at, pictureIndex);
                // Resize sizes the picture from its own image dimensions, keeping the anchor's
                // top-left corner, rather than stretching it over the anchored cells.
                pic.Resize(1, 1);
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }

        }
        /// <summary>
        /// Embeds the base64 image bytes as a PNG picture in an .xlsx sheet at column col1 of the
        /// sheet's last row. It uses the same row choice as InBase64ToJpgXls: last row 5 gives rows
        /// 5 to 6, and 0 or 1 gives rows 1 to 2.
        /// </summary>
        public static void InBase64ToJpgXlsx(string base64Image, IWorkbook workbook, ISheet sheet, int col1)
        {
            int rowId1 = 0;
            int rowId2 = 0;
            int col2 = 0;
            int lastrow1 = 0;

            if (!MainClass.IsBase64Formatted(base64Image)) return;
            try
            {
                byte[] imgBytes = Convert.FromBase64String(base64Image);
                int pictureIndex = workbook.AddPicture(imgBytes, PictureType.PNG);
               
                XSSFDrawing drawing = (XSSFDrawing)sheet.CreateDrawingPatriarch();
               
                lastrow1 = sheet.LastRowNum;
                if (lastrow1 > 1)
                {
                    rowId1 = lastrow1;
                    rowId2 = lastrow1 + 1;
                }
                else
                {
                    rowId1 = 1;
                    rowId2 = 2;
                }

                // 仅插入图片，不给任何单元格设置文字
                XSSFClientAnchor anchor = new XSSFClientAnchor(0, 0, 0, 0, col1, rowId1, col2, rowId2);

                // The row is fetched or created so that its height can be set; an existing row
                // keeps its cells.
                IRow row = sheet.GetRow(rowId1);
                if (row == null)
                {
                    row = sheet.CreateRow(rowId1);
                }
                // The height is in points: 60 for an ordinary picture.
                row.HeightInPoints = 60f;

                double resizex = 1;
                double resizey = 1;
                string sqldata = Cache.GetCache("sqlformat");
                // Base64 text over 16000 characters (about 12000 bytes of image) gets a 150-point
                // row and a column 10000 units wide. Each unit is 1/256 of a character, so the
                // column is about 39 characters wide.
                if (base64Image.Length > 16000)
                {   
                    resizex = 1.01;  //列宽1.01倍
                    resizey = 1.005; // 纵高1.005倍
                    row.HeightInPoints = 150f;
                    sheet.SetColumnWidth(col1, 10000);
                }

                XSSFPicture pict = (XSSFPicture)drawing.CreatePicture(anchor, pictureIndex);
                // The factors 1.01 and 1.005 enlarge a large picture slightly beyond its image
                // size, while ordinary pictures keep 1 and 1.
                pict.Resize(resizex, resizey);
            }
            catch (Exception err)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", err));
            }
        }
        
        /// <summary>
        /// Parses English dates such as "05 Mar 2024" with the invariant culture and returns
        /// "20240305"; any other text is returned unchanged.
        /// </summary>
        public static string ParseCustomDate_En(string dateString)
        {
            string format = "dd MMM yyyy";
            if (DateTime.TryParseExact(dateString, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
            {
                return result.ToString("yyyyMMdd");
            }
            else
            {
                return dateString;
            }
        }

        /// <summary>
        /// Tries each Korean month label in turn through TryParseDate and returns the first match
        /// as yyyyMMdd; text that matches none is returned as given.
        /// </summary>
        public static string ParseCustomDate(string dateStr)
        {
            string[] months = { "1월", "2월", "3월", "4월", "5월", "6월", "7월", "8월", "9월", "10월", "11월", "12월" };

            foreach (var month in months)
            {
                if (TryParseDate(dateStr, month, out DateTime result))
                {
                    string style1 = result.ToString("yyyyMMdd");
                    return style1;
                }
            }

            return dateStr;
        }

        /// <summary>
        /// Builds an exact format of day, the given Korean month label, a slash, an English month
        /// abbreviation and a four-digit year, e.g. "05 3월/Mar 2024" for month "3월". Characters
        /// that are not format specifiers, such as 3 and 월, must appear literally, so the result's
        /// month comes from the English abbreviation.
        /// </summary>
        public static bool TryParseDate(string words, string month, out DateTime result)
        {
            string format = $"dd {month}/MMM yyyy";
            var culture = new System.Globalization.CultureInfo("en-US");
            return DateTime.TryParseExact(words, format, culture, System.Globalization.DateTimeStyles.None, out result);
        }
        /// <summary>
        /// Chooses the Korean parser when any Hangul syllable is present and the English one
        /// otherwise; both return the input unchanged when it does not parse.
        /// </summary>
        public static string DateToNumStr(string input)
        {
            if (ContainsKoreanCharacters(input))
            {
                return ParseCustomDate(input);
            }
            else
            {
                return ParseCustomDate_En(input);
            }
        }
        /// <summary>
        /// Returns true at the first character inside the Hangul syllable block. Jamo, other
        /// scripts and an empty string all return false.
        /// </summary>
        public static bool ContainsKoreanCharacters(string input)
        {
            int koreanStart = 0xAC00; // '가' 的 Unicode 编码
            int koreanEnd = 0xD7AF;   // 韩文音节区块结束

            foreach (char c in input)
            {
                if (c >= koreanStart && c <= koreanEnd)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a region as JSON with x, y, w, h and angle, crops that region out of the image
        /// whose path is cached under "upjpgname", rotates the crop by angle and returns it as
        /// base64. Cropping comes before rotation, so x and y refer to the unrotated source image.
        /// A missing key makes its cast throw, and nothing here catches it.
        /// </summary>
        public static string FigureToBase64(string figurestr)
        {
            string upjpgname = Cache.GetCache("upjpgname");
            var translationResult = Newtonsoft.Json.Linq.JObject.Parse(figurestr);
            var x = (float)translationResult["x"];
            var y = (float)translationResult["y"];
            var width = (int)translationResult["w"];
            var height = (int)translationResult["h"];
            var angle = (int)translationResult["angle"];
            string outpath1 = Pic.CutImage(upjpgname, x, y, width, height);
            string rateoutpath = Pic.RotateImage(outpath1, angle);
            string tmp21 = Http2Web.PicBase64(rateoutpath);
            return tmp21;
        }

        /// <summary>
        /// Runs the export synchronously with no progress reporting and no cancellation; the bool
        /// result is dropped, so failures show only in the log.
        /// </summary>
        public static void ExportCardExcel(JArray jsonArray, string filePath, bool istoux = true)
        {
            ExportCardExcelInternal(jsonArray, filePath, istoux, null, CancellationToken.None);
        }

        /// <summary>
        /// Runs the export on a thread-pool thread, taking the cancellation token from progress
        /// when one is given. If the token is already cancelled before the task starts, the await
        /// throws OperationCanceledException. Cancellation during the run returns false instead.
        /// </summary>
        public static async Task<bool> ExportCardExcelAsync(JArray jsonArray, string filePath, bool istoux = true, Msn progress = null)
        {
            CancellationToken token = progress?.Token ?? CancellationToken.None;
            bool ok = await Task.Run(() => ExportCardExcelInternal(jsonArray, filePath, istoux, progress, token), token);
            return ok;
        }

        /// <summary>
        /// Writes each JSON object of jsonArray as one row of a new single-sheet .xlsx at filePath,
        /// returning true only when the file is written. Headers come from the first object's
        /// property names, while each row writes its own properties left to right. All objects
        /// therefore need the same keys in the same order for values to stay under their headers.
        /// Null or empty input returns false without touching the file.
        /// </summary>
        private static bool ExportCardExcelInternal(JArray jsonArray, string filePath, bool istoux, Msn progress, CancellationToken token)
        {
            try
            {
                if (jsonArray == null || jsonArray.Count == 0) return false;

                // When istoux is false, the keys named by Data.cardid_toux_key and
                // Data.cardid_zhaop_key are removed from every object before writing, so no header
                // or value is written for them.
                if (!istoux)
                {
                    List<JObject> jsonObjects = new List<JObject>();
                    foreach (var item in jsonArray)
                    {
                        JObject jsonObject = item.ToObject<JObject>();
                        if (jsonObject.Property(Data.cardid_toux_key) != null) jsonObject.Remove(Data.cardid_toux_key);
                        if (jsonObject.Property(Data.cardid_zhaop_key) != null) jsonObject.Remove(Data.cardid_zhaop_key);
                        jsonObjects.Add(jsonObject);
                    }
                    jsonArray = new JArray(jsonObjects.Select(o => new JObject(o.Properties())));
                }

                progress?.Report(2, "正在导出... 创建工作簿");

                var workbook = SetxlsFileX();
                var sheet = workbook.CreateSheet(Data.sheetname);
                IRow row = sheet.CreateRow(0);

                int columnIndex = 0;
                foreach (var property in jsonArray[0].ToObject<JObject>().Properties())
                {
                    row.CreateCell(columnIndex).SetCellValue(property.Name);
                    columnIndex++;
                }

                int total = jsonArray.Count;
                for (int i = 0; i < total; i++)
                {
                    // Cancellation is checked once per row, and stopping returns false before
                    // anything is written, so no partial file is left.
                    if (token.IsCancellationRequested)
                    {
                        MainClass.WriteLog("用户取消了 Excel 导出");
                        return false;
                    }

                    var obj = (JObject)jsonArray[i];
                    int colid1 = 0;
                    IRow row1 = sheet.CreateRow(i + 1);

                    foreach (var property in obj.Properties())
                    {
                        // The default width is set on the first record only, so widths set later
                        // for picture columns stay.
                        if (i == 0) sheet.SetColumnWidth(colid1, 2048);
                        string value = property.Value.ToString();
                        // In the Data.base64key column, a value that is not already base64 goes
                        // through Http2Web.PicBase64 before the checks below.
                        if (property.Name == Data.base64key && !MainClass.IsBase64Formatted(value)) value = Http2Web.PicBase64(value);

                        ICell cell = row1.CreateCell(colid1);
                        // A base64 value becomes a picture in the current row, since row1 was just
                        // created and is the sheet's last row; the cell created above stays empty.
                        if (MainClass.IsBase64Formatted(value))
                        {
                            InBase64ToJpgXlsx(value, workbook, sheet, colid1);
                        }
                        else if (MainClass.IsNumber(value))
                        {
                            try
                            {
                                double numValue = Convert.ToDouble(value);
                                // The same 15-digit limit as in InExcelBase64orWord keeps long
                                // numbers as text.
                                if (value.Length > 15) cell.SetCellValue(value);
                                else cell.SetCellValue(numValue);
                            }
                            catch (FormatException ex)
                            {
                                MainClass.WriteLog("导出失败 '" + value + "' to double. Error: " + ex.Message);
                                cell.SetCellValue(value);
                            }
                        }
                        else
                        {
                            cell.SetCellValue(value);
                        }
                        colid1++;
                    }

                    // Progress is reported at every 20th row and at the last one, mapping rows
                    // onto 5 to 90 percent. With 100 rows, i = 19 is not reported, i = 20 gives 5
                    // + 85 * 21 / 100 = 22, and the last row gives 90.
                    if (progress != null && (i % 20 == 0 || i == total - 1))
                    {
                        int pct = 5 + (int)(85.0 * (i + 1) / total);
                        progress.Report(pct, $"正在写入数据 {i + 1}/{total}");
                    }
                }

                progress?.Report(92, "正在保存文件...");
                // The target is checked only after the workbook is fully built; if it is open, the
                // method logs and returns false.
                if (FileStatus.FileIsOpen(filePath) == 1)
                {
                    MainClass.WriteLog("目标文件已被打开: " + filePath);
                    return false;
                }
                using (FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(file);
                }

                progress?.Report(100, "导出完成");
                return true;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("导出失败", ex));
                return false;
            }
        }

        /// <summary>
        /// Only checks that the path is non-empty, exists and is at least 1024 bytes long; the
        /// contents are never opened, so any file large enough passes.
        /// </summary>
        public static bool IsValidXlsx(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath)) return false;
                if (!File.Exists(filePath)) return false;
                // 简易验证：文件长度太小也视为无效
                FileInfo fi = new FileInfo(filePath);
                if (fi.Length < 1024) return false;
                return true;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("IsValidXlsx 失败", ex));
                return false;
            }
        }
    }
}
