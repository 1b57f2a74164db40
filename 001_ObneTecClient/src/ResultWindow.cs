/*
 * Shows a titled block of text with its character count and lets the user copy it to the clipboard
 * or save it as a UTF-8 text file. Each action reports its outcome through Toast, which rewrites
 * the meta line and also pops a bottom toast.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ObneTec.Client.Services;
using Microsoft.Win32;

namespace ObneTec.Client
{
    /// <summary>
    /// 结果全文查看弹窗（阅读、复制、另存为 TXT）
    /// </summary>
    public partial class ResultWindow : HandyControl.Controls.Window
    {
        public ResultWindow(string title, string text)
        {
            InitializeComponent();
            TxtHead.Text = title;
            Title = title;
            // A null text becomes empty, so the length count and the later copy and save always
            // read a non-null string.
            TxtBody.Text = text ?? "";
            TxtMeta.Text = $"共 {TxtBody.Text.Length} 字 · 可全文阅读、复制或另存为 TXT";
        }

        private void Toast(string message)
        {
            TxtMeta.Text = message;
            BottomToastWindow.Show(this, message, 4);
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            var text = TxtBody.Text ?? "";
            // An empty body is reported instead of being copied.
            if (text.Length == 0) { Toast("没有可复制的内容。"); return; }
            var ok = ClipboardWriter.Write(text);
            // ClipboardWriter.Write returns false when the copy fails, and the message then points
            // the user to saving instead.
            Toast(ok ? "已复制到剪贴板 ✓" : "复制失败（剪贴板被其它程序占用），请重试或改用「另存为 TXT」");
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name joins the window title with a yyyyMMdd_HHmmss timestamp, so
            // repeated saves of one result get distinct names.
            var dlg = new SaveFileDialog
            {
                Filter = "文本文件|*.txt|所有文件|*.*",
                FileName = $"{TxtHead.Text}_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            };
            // A cancelled dialog returns false or null, and nothing is written.
            if (dlg.ShowDialog(this) != true) return;
            try { File.WriteAllText(dlg.FileName, TxtBody.Text ?? "", Encoding.UTF8); Toast("已保存：" + dlg.FileName); }
            catch (Exception ex) { AppLog.Exception("save-result", ex); NoticeWindow.ShowBlocking(this, "保存失败", ex.Message, NoticeKind.Error, 0, "我知道了"); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
