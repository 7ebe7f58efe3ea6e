/*
 * Log viewer window: the folder's .log files, sorted by name, on the left and the chosen file's
 * text on the right. Picking a file reads it whole, scrolls to its end and starts a LogWatcher on
 * it whose new text is appended. Only one watcher exists at a time; it is released when another
 * file is picked or the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelviRio.ServiceTray
{
    /// <summary>
    /// Lists the log files of a folder and shows the chosen one; a LogWatcher appends the lines
    /// written while it is shown.
    /// </summary>
    public class LogsForm : Form
    {
        private readonly string logsPath;
        private readonly ListBox files = new ListBox { Dock = DockStyle.Left, Width = 220 };
        private readonly TextBox contents = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
        private LogWatcher watcher;

        public LogsForm(string logsPath)
        {
            this.logsPath = logsPath;
            Text = "SelviRio Service logs - " + logsPath;
            ClientSize = new Size(960, 560);
            StartPosition = FormStartPosition.CenterScreen;
            // contents is added before files, so the left-docked list is laid out first and the
            // text box fills the space that is left.
            Controls.Add(contents);
            Controls.Add(files);
            if (Directory.Exists(logsPath))
                files.Items.AddRange(Directory.GetFiles(logsPath, "*.log").Select(Path.GetFileName).OrderBy(name => name).ToArray());
            files.SelectedIndexChanged += (sender, e) => ShowLog((string)files.SelectedItem);
            // The handler is attached first, so selecting index 0 shows the first file; an empty
            // or missing folder shows nothing.
            if (files.Items.Count > 0)
                files.SelectedIndex = 0;
            FormClosed += (sender, e) => StopWatching();
        }

        private void ShowLog(string fileName)
        {
            StopWatching();
            var path = Path.Combine(logsPath, fileName);
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                contents.Text = reader.ReadToEnd();
            contents.SelectionStart = contents.TextLength;
            contents.ScrollToCaret();
            watcher = new LogWatcher(path) { Path = logsPath, Filter = fileName };
            // BeginInvoke hands each append to the form's thread.
            watcher.TextChanged += (sender, e) => BeginInvoke(new Action(() => contents.AppendText(e.Contents)));
            watcher.EnableRaisingEvents = true;
        }

        private void StopWatching()
        {
            if (watcher == null)
                return;
            watcher.EnableRaisingEvents = false;
            watcher.Release();
            watcher.Dispose();
            watcher = null;
        }
    }
}
