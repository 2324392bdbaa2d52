/*
 * Provides a dialog for editing named sets of comma-separated field names, each stored through
 * SQLiteCalss. On open it sets up the built-in templates, fills the combo box with config names,
 * selects the current one and loads the text from ReadAllJiegouText, or shows a gray hint if there
 * is none. Picking a name makes it the current config and loads its value. Save turns the text
 * into a de-duplicated comma list and stores it under the selected name, the typed name or a
 * prompted name. The hint string textstr is shared by every handler, and each one compares the box
 * text against it so the hint is never stored as field names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using OcrCardAll.User;

namespace OcrCardAll
{
    /// <summary>
    /// 输入框（标题可修改，支持字段名配置选择/增删）
    /// </summary>
    public partial class EditFieldsWindow : Window
    {
        /// <summary>
        /// Hint shown in gray when the box is empty; the handlers tell it apart from real input
        /// only by exact string equality.
        /// </summary>
        private readonly string textstr = "填写格式示例：姓名,性别";
        public EditFieldsWindow(string title = "填写字段名")
        {
            InitializeComponent();
            maintitle.Text = title;
            // Runs before LoadConfigNames so that the names read next already include the built-in
            // templates.
            SQLiteCalss.InitBuiltInTemplates(false);
            LoadConfigNames();
            string current = SQLiteCalss.GetCurrentFieldConfigName();
            // The current name is selected only if it is among the loaded items; otherwise the
            // combo box stays blank.
            if (!string.IsNullOrWhiteSpace(current) && configComboBox.Items.Contains(current))
            {
                configComboBox.SelectedItem = current;
            }
            // The text comes from ReadAllJiegouText whatever the combo box shows, and any blank
            // result is replaced by the gray hint just below.
            jiegou_v.Text = ReadAllJiegouText();
            if (string.IsNullOrWhiteSpace(jiegou_v.Text))
            {
                jiegou_v.Text = textstr;
                jiegou_v.Foreground = Brushes.Gray;

            }
        }

        /// <summary>
        /// 加载配置列表到下拉框
        /// </summary>
        private void LoadConfigNames()
        {
            // Failures are logged and swallowed; if GetFieldConfigNames throws, Clear has not run
            // yet, so the old items stay listed.
            try
            {
                var names = SQLiteCalss.GetFieldConfigNames();
                // Clearing first lets this run again after a delete without listing names twice.
                configComboBox.Items.Clear();
                foreach (string name in names)
                {
                    configComboBox.Items.Add(name);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("LoadConfigNames 失败", ex));
            }
        }

        /// <summary>
        /// 选择配置后，加载该配置的字段名到输入框
        /// </summary>
        private void ConfigComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection in NewConfig_Click or DeleteConfig_Click also raises this
            // event, so these guards make those cases do nothing.
            if (configComboBox.SelectedItem == null) return;
            string configName = configComboBox.SelectedItem.ToString();
            if (string.IsNullOrWhiteSpace(configName)) return;

            try
            {
                // The chosen name is passed to SetCurrentFieldConfig before its value is read.
                SQLiteCalss.SetCurrentFieldConfig(configName);
                string value = SQLiteCalss.GetFieldConfigValue(configName);

                // An empty stored value shows the gray hint rather than a blank box.
                jiegou_v.Text = string.IsNullOrWhiteSpace(value) ? textstr : value;
                jiegou_v.Foreground = string.IsNullOrWhiteSpace(value) ? Brushes.Gray : Brushes.Black;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("加载配置失败", ex));
            }
        }

        /// <summary>
        /// 新建配置（清空当前选择与输入）
        /// </summary>
        private void NewConfig_Click(object sender, RoutedEventArgs e)
        {
            // Blank name and text make the next Save fall through to the typed name or the prompt.
            configComboBox.SelectedItem = null;
            configComboBox.Text = "";
            // Set to empty, not to the hint, so the box is ready for typing in black.
            jiegou_v.Text = "";
            jiegou_v.Foreground = Brushes.Black;
            configComboBox.Focus();
        }

        /// <summary>
        /// 删除当前选中的配置
        /// </summary>
        private void DeleteConfig_Click(object sender, RoutedEventArgs e)
        {
            // The selected item wins; otherwise the typed text is trimmed, e.g. "Invoice " typed
            // with nothing selected gives "Invoice".
            string configName = configComboBox.SelectedItem?.ToString() ?? configComboBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(configName))
            {
                MainClass.InfoMsn("请先选择要删除的配置");
                return;
            }
            // Any answer other than OK, including closing the box, aborts the delete.
            if (MessageBoxResult.OK != MessageBox.Show($"确定删除配置「{configName}」吗？", "确认",
                MessageBoxButton.OKCancel, MessageBoxImage.Question)) return;
            // On a false result nothing changes and no message is shown.
            if (SQLiteCalss.DeleteFieldConfig(configName))
            {
                // Reloads the list before clearing the selection so the deleted name no longer
                // appears.
                LoadConfigNames();
                configComboBox.SelectedItem = null;
                configComboBox.Text = "";
                jiegou_v.Text = textstr;
                jiegou_v.Foreground = Brushes.Gray;
                MainClass.InfoMsn($"已删除配置「{configName}」");
            }
        }
        /// <summary>
        /// 关闭窗口（DialogResult 为 true）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything; only SaveButton_Click hands text to SQLiteCalss.
            this.DialogResult = true;
            this.Close();
        }
        /// <summary>
        /// 保存输入的字段名（写入 SQLite；支持从下拉框选择或新建配置）
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The hint must be removed first, or it would be split and stored as field names.
                if (jiegou_v.Text == textstr)
                {
                    jiegou_v.Text = "";
                }

                string cleaned = "";

                // Example: "Name，Sex\nName, Age" becomes "Name,Sex\nName, Age", splits to Name,
                // Sex, Name and " Age", and after trimming and de-duplication gives
                // "Name,Sex,Age".
                if (!string.IsNullOrWhiteSpace(jiegou_v.Text))
                {
                    // 1) 先把全角逗号替换为半角
                    string raw = jiegou_v.Text.Replace('，', ',');

                    // 2) 支持逗号 + 换行 + 回车
                    string[] parts = raw.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // 3) 去重并集合文本
                    var seen = new HashSet<string>();
                    var list = new List<string>();
                    foreach (var s in parts)
                    {
                        var t = s.Trim();
                        // A piece such as " " survives RemoveEmptyEntries but is empty after Trim,
                        // so it is skipped here.
                        if (t.Length == 0)
                        {
                            continue;
                        }
                        // HashSet.Add returns false for a repeat, so only the first occurrence is
                        // kept and the order is preserved; matching is case-sensitive.
                        if (seen.Add(t)) list.Add(t);
                    }

                    // If every piece was blank, cleaned stays "" and is still saved under the
                    // chosen name.
                    cleaned = string.Join(",", list);
                }

                // The name is taken in this order: selected item, trimmed typed text, then the
                // prompt; cancelling the prompt returns without saving and leaves this window
                // open.
                string configName = configComboBox.SelectedItem?.ToString();
                if (string.IsNullOrWhiteSpace(configName))
                {
                    configName = configComboBox.Text?.Trim();
                }
                if (string.IsNullOrWhiteSpace(configName))
                {
                    configName = PromptForConfigName();
                    if (string.IsNullOrWhiteSpace(configName))
                    {
                        return;
                    }
                }

                // The box is cleared and the window closed only after SaveFieldConfig returns
                // without throwing.
                SQLiteCalss.SaveFieldConfig(configName, cleaned);
                jiegou_v.Clear();
                this.Close();
            }
            catch (Exception ex)
            {
                // On any error the window stays open, so the user can retry after the message.
                Console.WriteLine(ex);
                MainClass.WriteLog(MainClass.GetErrLog("保存字段名失败", ex));
                MainClass.InfoMsn("保存失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 提示用户输入配置名称
        /// </summary>
        /// <returns></returns>
        private string PromptForConfigName()
        {
            // The prompt is built in code; setting Owner to this makes it center on this window.
            var dlg = new Window
            {
                Title = "输入配置名称",
                Width = 360,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow
            };

            var grid = new Grid { Margin = new Thickness(15) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = "请给这组字段起个名称（如：身份证、发票、营业执照）：",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(label, 0);
            grid.Children.Add(label);

            var txt = new TextBox { Height = 26, Text = "" };
            Grid.SetRow(txt, 1);
            grid.Children.Add(txt);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            // Captured by both click handlers; it stays "" when the prompt is cancelled or closed
            // from the title bar, and the caller treats "" as an abort.
            string result = "";

            // IsDefault lets Enter trigger OK, and IsCancel on the Cancel button lets Escape
            // trigger it.
            var btnOk = new Button { Content = "确定", Width = 70, Height = 26, Margin = new Thickness(0, 0, 8, 0),
                                      IsDefault = true };
            btnOk.Click += (s, e) =>
            {
                string name = txt.Text?.Trim();
                // A blank name keeps the prompt open with a warning instead of returning it.
                if (string.IsNullOrWhiteSpace(name))
                {
                    string str =  "⚠️ 配置名称不能为空";
                    MainClass.InfoMsn(str);
                    return;
                }
                result = name;
                dlg.DialogResult = true;
                dlg.Close();
            };

            var btnCancel = new Button { Content = "取消", Width = 70, Height = 26,
                                         IsCancel = true };
            btnCancel.Click += (s, e) =>
            {
                result = "";
                dlg.DialogResult = false;
                dlg.Close();
            };

            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);
            Grid.SetRow(btnPanel, 2);
            grid.Children.Add(btnPanel);

            dlg.Content = grid;
            txt.Focus();
            // ShowDialog blocks until a button handler or the title bar closes the prompt, after
            // which result holds the answer.
            dlg.ShowDialog();
            return result;
        }
        /// <summary>
        /// 读取字段配置文件的内容（优先从 SQLite 读取，第一次启动时自动迁移文本文件）
        /// </summary>
        /// <returns>读取到的完整文本内容</returns>
        public static string ReadAllJiegouText()
        {
            // 1. 优先从 SQLite 数据库读取
            try
            {
                // A non-blank stored value is returned at once and the text file is never touched.
                string text = SQLiteCalss.GetCurrentFieldConfigValue();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            catch (Exception ex)
            {
                // A read error is only logged so that the file fallback below still runs.
                MainClass.WriteLog(MainClass.GetErrLog("读取数据库字段配置失败", ex));
                // 继续往下回退读取文件
            }

            // 2. 兼容旧版：数据库里还没有数据，就读取原来的文本文件（只会迁移一次）
            try
            {
                // With nothing stored and no file, "" is returned and the constructor shows the
                // hint.
                if (!File.Exists(Data.Jiegou_FilePath))
                    return ""; // 文件不存在返回空

                // 用 UTF-8 编码读取文件内容
                string fileContent = File.ReadAllText(Data.Jiegou_FilePath, Encoding.UTF8);

                // 先写入数据库（保存为当前配置），再删除原来的文本文件
                SQLiteCalss.SaveFieldConfig("默认", fileContent);
                Pic.DeleteFile(Data.Jiegou_FilePath);

                return fileContent; // 正常返回内容
            }
            catch (UnauthorizedAccessException)
            {
                // Each catch logs, shows a message and returns "", which callers treat like an
                // empty config.
                string msn = "无权限读取：" + Data.Jiegou_FilePath;
                MainClass.WriteLog(msn);
                MainClass.InfoMsn(msn);
                return "";
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine("读取文件失败: " + ex.Message);
                MainClass.WriteLog(MainClass.GetErrLog("读取文件失败", ex));
                MainClass.InfoMsn(ex.Message);
                return ""; // 出错返回空
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("未知错误: " + ex.Message);
                MainClass.WriteLog(MainClass.GetErrLog("未知错误", ex));
                MainClass.InfoMsn(ex.Message);
                return ""; // 其他错误也返回空
            }
        }

        /// <summary>
        /// 获取焦点时，若文本是默认提示，清空文本框
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Removes the hint on focus so the user's typing does not get added to it.
            if (jiegou_v.Text == textstr)
            {
                jiegou_v.Text = ""; // 清除默认提示
                jiegou_v.Foreground = Brushes.Black; // 字体变成正常颜色
            }
        }

        /// <summary>
        /// 失去焦点时，若文本为空，恢复默认提示
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as empty and is replaced by the hint.
            if (string.IsNullOrWhiteSpace(jiegou_v.Text))
            {
                jiegou_v.Text = textstr; // 恢复默认提示
                var colotString = (Color)ColorConverter.ConvertFromString("#999999");
                jiegou_v.Foreground = new SolidColorBrush(colotString); // 变灰
            }
            else
            {
                jiegou_v.Foreground = Brushes.Black; // 有内容就用正常颜色
            }
        }

        /// <summary>
        /// 文本改变时，动态控制字体颜色
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While the text equals the hint, the color set by the caller is left unchanged.
            if (jiegou_v.Text != textstr)
            {
                jiegou_v.Foreground = Brushes.Black; // 有真实内容就用正常颜色
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
