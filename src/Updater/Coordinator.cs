/*
 * Gets the list of pending updates, either from the update check or from a given file, and starts
 * one AppUpdater per entry from a single background thread. It listens to each updater's state
 * changes, retries a failed updater while its retry count is below MAX_RETRIES, and counts final
 * outcomes. OnProgress fires on download progress and on state changes. Completed becomes true
 * once successes plus failures equal the number of updaters, or at once when there are no updates.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace Updater
{
	/// <summary>
	/// Coordinates update for all applications and maintains thread and events
	/// </summary>
	public class Coordinator
	{
		const int MAX_RETRIES = 2;

		internal delegate void ProgressEventHandler(object sender, ProgressEventArg e);

		public class ProgressEventArg : EventArgs
		{
			public readonly bool Completed;
			public ProgressEventArg(bool completed)
			{
				Completed = completed;
			}
		}

		internal event ProgressEventHandler OnProgress;
		private AppUpdater[] _Updaters = new AppUpdater[0];
		public AppUpdater[] Updaters { get { return _Updaters; } }

		int SuccessCount = 0;
		int FailedCount = 0;

		Thread thread;
		private string _updatesFileName;

		public void Start()
		{
			StartFromFile(null);
		}

		public void StartFromFile(string fileName)
		{
			this._updatesFileName = fileName;

			// A later call still replaces the file name but starts nothing; thread is never reset,
			// so each Coordinator runs once.
			if (thread != null) return;

			thread = new Thread(Run);
			thread.Start();
		}

		private void Run()
		{
			List<UpdateEntry> updates = _updatesFileName == null ? 
				Util.CheckUpdates() : Util.ReadUpdatesFromFile(_updatesFileName);

			if (updates == null || updates.Count == 0)
			{
				ReportProgress(true);
				return;
			}

			int i = 0;
			_Updaters = new AppUpdater[updates.Count];
			foreach (UpdateEntry update in updates)
			{
				AppUpdater updater = _Updaters[i++] = new AppUpdater(update);
				updater.OnStateChanged += OnUpdaterStateChanged;
				updater.OnDownloadProgress += OnDownloadProgress;
			}

			foreach (AppUpdater updater in _Updaters)
			{
				updater.StartUpdate();
			}
		}

		private void OnDownloadProgress(object sender, AppUpdater.DownloadProgressEventArgs args)
		{
			ReportProgress(false);
		}

		private void OnUpdaterStateChanged(object sender, AppUpdater.StateChangedEventArgs args)
		{
			AppUpdater updater = (AppUpdater)sender;

			if (args.State == AppUpdater.STATE.FAIL)
			{
				// Example: RetryCount is 0 after the first attempt and 1 after the first retry,
				// both below 2, so an updater gets three attempts before its FAIL is counted.
				if (updater.RetryCount < MAX_RETRIES)
				{
					updater.StartUpdate();
					return;
				}

			}

			if (args.State == AppUpdater.STATE.SUCCESS) Interlocked.Increment(ref SuccessCount);
			if (args.State == AppUpdater.STATE.FAIL) Interlocked.Increment(ref FailedCount);


			bool completed = (SuccessCount + FailedCount == this.Updaters.Length);

			ReportProgress(completed);
		}

		private void ReportProgress(bool completed)
		{
			if (OnProgress != null)
				OnProgress(this, new ProgressEventArg(completed));
		}
	}
}
