/*
 * Copies the body of one HTTP response into a file, blocking in Start until the stream ends or an
 * error occurs. Any exception from creating the request, connecting, reading or writing is logged
 * and sets State.Failed; nothing is thrown to the caller. OnProgress is raised once for each chunk
 * written and carries no data.
 */
using System;
using System.IO;
using System.Net;
using Config;

namespace Updater
{
	/// <summary>
	/// Downloads a url into a file. Start returns when the download has ended; State tells
	/// whether it failed.
	/// </summary>
	public class AsyncHTTPRequest
	{
		public class RequestState
		{
			public bool Failed;
		}

		public class ProgressEventArgs : EventArgs { }

		// EVENTS
		public event EventHandler<ProgressEventArgs> OnProgress;

		// CONSTS
		readonly string Url;
		readonly string FileName;
		/// <summary>
		/// Used both as the overall request timeout and as the limit for each read or write on the
		/// response stream.
		/// </summary>
		readonly int Timeout; // milliseconds

		// PROPS
		readonly RequestState _State = new RequestState();
		public RequestState State { get { return _State; } }

		// CONSTRUCTORS
		public AsyncHTTPRequest(string url, string fileName, int timeout)
		{
			this.Url = url;
			this.FileName = fileName;
			this.Timeout = timeout;
		}

		// METHODS
		public void Start()
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
				request.Timeout = Timeout;
				request.ReadWriteTimeout = Timeout;

				using (WebResponse response = request.GetResponse())
				using (Stream input = response.GetResponseStream())
				using (FileStream output = File.Create(FileName))
				{
					byte[] buffer = new byte[65536];
					int read;
					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, read);
						if (OnProgress != null) OnProgress(this, new ProgressEventArgs());
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Failed to download " + Url, ex);
				// Failed is only ever set here and never reset, so this object keeps reporting
				// failure once a download has failed.
				_State.Failed = true;
			}
		}
	}
}
