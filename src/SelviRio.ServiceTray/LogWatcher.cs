/*
 * Reports text appended to a file: the constructor opens the file for shared reading and seeks to
 * its end, so existing contents are never reported. Each Changed notification reads from the
 * current position to the end and raises TextChanged with that text. Release closes the stream and
 * reader, after which reads fail and are swallowed.
 */
using System;
using System.IO;

namespace SelviRio.ServiceTray
{
    public class LogWatcher : FileSystemWatcher
    {
        public String FileName;

        public LogWatcher(String FileName)
        {
            this.Changed += new FileSystemEventHandler(OnChanged);
            this.FileName = FileName;

            if (this.Stream != null)
            {
                Stream.Dispose();
            }
            if (this.Reader != null)
            {
                Reader.Dispose();
            }

            // ReadWrite sharing lets another process keep writing the file while it is held open
            // here.
            Stream = new FileStream(FileName, FileMode.Open,  FileAccess.Read, FileShare.ReadWrite);
            Reader = new StreamReader(Stream);

            Stream.Position = Stream.Length;
        }
        private FileStream Stream;
        private StreamReader Reader;

        public void Release()
        {
            Stream.Close();
            Reader.Close();
        }

        public void OnChanged(object o, FileSystemEventArgs e)
        {
            try
            {
                // ReadToEnd advances the position, so the next event returns only text written
                // since this one.
                LogWatcherEventArgs args = new LogWatcherEventArgs(Reader.ReadToEnd());
                if (this.TextChanged != null)
                    this.TextChanged(this, args);
            }
            catch
            {
                ;//Could be ObjectDisposed, no big deal
            }
        }
        public delegate void LogWatcherEventHandler(object sender, LogWatcherEventArgs e);
        public event LogWatcherEventHandler TextChanged;
    }
    /// <summary>
    /// Contents holds the text read in one Changed notification.
    /// </summary>
    public class LogWatcherEventArgs : EventArgs
    {
        public LogWatcherEventArgs(String c)
        {
            Contents = c;
        }
        public String Contents { get; set; }
    }
}
