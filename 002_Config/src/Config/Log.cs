using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace Config
{
	/// <summary>
	/// File logging using System.Diagnostics.
	/// Logs will be found in installation root folder /logs/appName/*.log
	/// Features:
	/// * File name is in the format yyyyMMdd_HHmmss_MS.log
	/// * Every line will be formatted with yyyyMMdd HH:mm:ss:MS (ThreadId) LogText
	/// </summary>
	public class Log
	{
		const int MAX_FILE_AGE = 5; // days
		static StreamWriter Writer;

		static string AppName
		{
			get
			{
				string name = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
				// Keeps the text before the first dot: "chat.app.exe" gives "chat".
				return name.Split('.')[0];
			}
		}

		static string LogDirectory
		{
			get
			{
				string dir = ConfigFile.InstallationRootPath + @"\logs\" + AppName;
				if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

				return dir;
			}
		}

		/// <summary>
		/// Opens a new file for each process start, then deletes stale ones. Cleanup logs through
		/// Writer, so Writer must exist first. Touching Log loads ConfigFile, which throws if no
		/// config is found.
		/// </summary>
		static Log()
		{
			Writer = File.AppendText(GetFileName());
			Cleanup();
		}

		// STATIC METHODS

		/// <summary>
		/// Logs a debug string
		/// </summary>
		public static void Debug(string text)
		{
			Debug(text, null);
		}

		/// <summary>
		/// Logs a debug string
		/// </summary>
		public static void Debug(string text, Exception ex)
		{
			_Log("DEBUG", text, ex);
		}

		/// <summary>
		/// Logs a error msg
		/// </summary>
		public static void Error(string text)
		{
			Error(text, null);
		}

		/// <summary>
		/// Logs a error msg
		/// </summary>
		public static void Error(string text, Exception ex)
		{
			_Log("ERROR", text, ex);
		}

		// PRIVATE METHODS
		static void _Log(string prefix, string text, Exception ex)
		{
			if (ex != null)
			{
				_Write(String.Format("{0}: {1}", prefix, SingleLine(ex.ToString())));
				_Write(String.Format("{0}: {1}", prefix, SingleLine(ex.StackTrace)));
			}

			_Write(String.Format("{0}: {1}", prefix, SingleLine(text)));
		}

		static void _Write(string line)
		{
			lock(Writer)
			{
				DateTime dt = DateTime.Now;
				// Milliseconds are not zero-padded, so 7 ms prints as "7".
				Writer.WriteLine("{0:yyyyMMdd HH:mm:ss:}{1} ({2}) {3}", dt, dt.Millisecond, Thread.CurrentThread.ManagedThreadId, line);
				Writer.Flush();
			}
		}

		static string SingleLine(string text)
		{
			// Only CRLF becomes a literal \n, which keeps one entry per line. A bare LF stays as
			// it is.
			return text.Replace("\r\n", "\\n");
		}

		static string GetFileName()
		{
			DateTime dt = DateTime.Now;
			return LogDirectory + @"\" +  String.Format("{0:yyyyMMdd_HHmmss}_{1}.log", dt, dt.Millisecond);
		}

		static void Cleanup()
		{
			DateTime now = DateTime.Now;

			string[] files = Directory.GetFiles(LogDirectory, "*.log");
			foreach (string file in files)
			{
				try
				{
					FileInfo fileInfo = new FileInfo(file);
					TimeSpan span = new TimeSpan(now.Ticks - fileInfo.LastWriteTime.Ticks);

					// Counts whole days only: a file 5 days 23 hours old is kept, and it goes once
					// 6 full days have passed.
					if (span.Days > MAX_FILE_AGE)
					{
						fileInfo.Delete();
						Debug("Deleted old log file " + file);
					}
				}
				catch (Exception ex)
				{
					Error("Failed to delete old log file " + file, ex);
				}
			}
		}
	}
}
