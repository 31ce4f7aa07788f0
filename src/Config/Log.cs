/*
 * Appends timestamped, thread-tagged lines to one log file per run. The file sits under the
 * installation root's logs folder, in a subfolder named after the running executable. The static
 * constructor opens a new file named from the start time and keeps the writer open for the life of
 * the process. It then deletes .log files in that folder last written more than MAX_FILE_AGE days
 * ago. Debug and Error overloads all pass through _Log, which flattens the text to one line and
 * writes it under a lock, flushing after each line.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace Config
{
    public class Log
    {
        private const int MAX_FILE_AGE = 5; // days


        private static String AppName
        {
            get
            {
                String fileName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                // Everything after the first dot is dropped: "Launch.exe" gives "Launch", and
                // "my.app.exe" gives "my".
                return fileName.Split('.')[0];
            }
        }

        private static String LogDirectory
        {
            get
            {
                // The folder is created on demand each time this property is read, so a deleted
                // folder is recreated.
                String logDir = ConfigFile.InstallationRootPath + "\\logs\\" + AppName;
                if (!System.IO.Directory.Exists(logDir))
                    System.IO.Directory.CreateDirectory(logDir);

                return logDir;
            }
        }

        // file-scope
        private static StreamWriter Writer;

        static Log()
        {
            // do not close: must be able to log until the process dies
            Writer = File.AppendText(Log.GetFileName());

            // Cleanup runs after Writer is assigned, because it logs each deletion and each
            // failure through the same writer.
            Cleanup();
        }

        public static void Debug(string text)
        {
            Log.Debug(text, null);
        }
        public static void Debug(string text, Exception ex)
        {
            _Log("DEBUG", text, ex);
        }

        public static void Error(string text)
        {
            Log.Error(text, null);
        }
        public static void Error(string text, Exception ex)
        {
            _Log("ERROR", text, ex);
        }

        private static void _Log(string prefix, string text, Exception ex)
        {
            if (ex != null)
            {
                // When an exception is given, its ToString and its stack trace are written as two
                // separate lines ahead of the message.
                _Write(String.Format("{0}: {1}", prefix, Log.SingleLine(ex.ToString())));
                _Write(String.Format("{0}: {1}", prefix, Log.SingleLine(ex.StackTrace)));
            }
            _Write(String.Format("{0}: {1}", prefix, Log.SingleLine(text)));
        }
        
        private static void _Write(string line)
        {
            // Locking the shared writer keeps lines from concurrent threads from interleaving, and
            // each line is flushed before the lock is released.
            lock (Writer)
            {
                DateTime now = DateTime.Now;
                // The milliseconds follow the seconds after a colon and are printed unpadded, so 7
                // ms appears as ":7".
                Writer.WriteLine("{0:yyyyMMdd HH:mm:ss:}{1} ({2}) {3}", now, now.Millisecond, Thread.CurrentThread.ManagedThreadId, line);

                Writer.Flush(); // edge case: what if logging breaks (particularly exception logging) and client never closes Writer, so buffer never written?
            }
        }

        private static string SingleLine(string text)
        {
            // Folds CRLF pairs first, then any lone LF or CR.
            return text.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }

        private static string GetFileName()
        {
            DateTime now = DateTime.Now;
            // pad for alphabetical sorting
            return LogDirectory + "\\" + string.Format("{0:yyyyMMdd_HHmmss}_{1}.log", now, now.Millisecond);
        }

        private static void Cleanup()
        {
            DateTime now = DateTime.Now;
            foreach (string fileName in Directory.GetFiles(LogDirectory, "*.log"))
            {
                try
                {
                    FileInfo file = new FileInfo(fileName);
                    // The age comes from the last write time; a file written six days ago exceeds
                    // the limit of five and is deleted, while one exactly five days old is kept.
                    if ((new TimeSpan(now.Ticks - file.LastWriteTime.Ticks)).TotalDays > MAX_FILE_AGE)
                    {
                        file.Delete();
                        Log.Debug("Deleted old log file " + fileName);
                    }
                }
                catch (Exception ex) // don't crash just because clean-up failed
                {
                    Log.Error("Failed to delete old log file " + fileName, ex);
                }
            }
        }
    }
}
