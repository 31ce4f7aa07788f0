/*
 * Downloads, unpacks and installs one application's update on its own background thread, and
 * reports each stage through OnStateChanged. Run goes through INIT, DOWNLOAD, UNZIP, an optional
 * MERGE and FINALIZE, and ends in SUCCESS or FAIL. The zip is unpacked into a per-version
 * workspace, and files from the old version are copied in without replacing new ones. Everything
 * is then copied over the final folder. A marker file written last means the update finished, so a
 * later run that finds it reports SUCCESS at once. Reaching SUCCESS or FAIL clears the thread
 * field, which lets StartUpdate run again as a retry.
 */
using System;
using System.Threading;
using System.IO;
using System.Diagnostics;
using Config;

namespace Updater
{
	/// <summary>
	/// AppUpdater checks for latest updates; if update available, downloads the binaries and
	/// replaces existing binaries
	/// </summary>
	public class AppUpdater
	{
		public enum STATE
		{
			DIDNT_START = 0,
			INIT,
			DOWNLOAD,
			UNZIP,
			MERGE,
			FINALIZE,
			FAIL,
			SUCCESS,
			INFINITE_STATE
		}

		internal delegate void StateChangedEventHandler(object sender, StateChangedEventArgs e);

		public class StateChangedEventArgs : EventArgs
		{
			public readonly STATE State;
			public StateChangedEventArgs(STATE state)
			{
				this.State = state;
			}
		}

		internal delegate void DownloadProgressHandler(object sender, DownloadProgressEventArgs e);
		public class DownloadProgressEventArgs : EventArgs { }

		// EVENTS
		internal event StateChangedEventHandler OnStateChanged;
		internal event DownloadProgressHandler OnDownloadProgress;

		// CONSTS
		public readonly UpdateEntry UpdateEntry;
		string WorkspaceDir;
		string UpdateMarkerFilePath;
		// VARS
		STATE _CurrentState = STATE.DIDNT_START;
        
		Thread _Thread;
		AsyncHTTPRequest.RequestState _HttpRequestState;

		// PROPS
		public STATE CurrentState { get { return _CurrentState; } }
		public AsyncHTTPRequest.RequestState DownloadState { get { return _HttpRequestState; } }
        
		/// <summary>
		/// Starts at -1 and rises on each StartUpdate, so the first attempt reports 0 and the first
		/// retry reports 1.
		/// </summary>
		int _RetryCount = -1;
		public int RetryCount { get { return _RetryCount; } }

		// CONSTRUCTORS
		public AppUpdater(UpdateEntry update)
		{
			this.UpdateEntry = update;
			this.WorkspaceDir = update.WorkspacePath;
			// The marker sits in the destination folder, so it records completion per app and
			// version.
			this.UpdateMarkerFilePath = Path.Combine(update.FinalPath, "updated___");
			_CurrentState = STATE.DIDNT_START;
		}

		public bool IsUpdateReady()
		{
			return File.Exists(UpdateMarkerFilePath);
		}

		// METHODS
		public bool StartUpdate()
		{
			// While an attempt is running, _Thread stays set, so a second call returns false and
			// starts nothing.
			if (_Thread != null) return false;

			_Thread = new Thread(Run);
			// The state changes on the caller's thread before the worker starts, so listeners see
			// INIT synchronously.
			ChangeState(STATE.INIT);
			_RetryCount++;
			_Thread.Start();

			return true;
		}

		private void Run()
		{
			if(IsUpdateReady())
			{
				ChangeState(STATE.SUCCESS);
				return;
			}

			try
			{
				// Step 0: Cleanup Workspace
				if(Directory.Exists(WorkspaceDir))
				{
					// Leftovers from an earlier attempt are removed, so unzipping and merging
					// start from an empty workspace.
					Directory.Delete(WorkspaceDir, true);
					Log.Debug("Deleted previously created workspace directory: " + WorkspaceDir);
				}
                
				// Step 1: Download the package
				ChangeState(STATE.DOWNLOAD);
				string zipFile = Download(UpdateEntry.UpdateUrl);

				if(zipFile != null)
				{
					// Step 2: Prepare (Unzip etc.)
					ChangeState(STATE.UNZIP);
					PrepareZipFile(zipFile);

					// Step 3 Merge
					if(UpdateEntry.RequiresMerge)
					{
						ChangeState(STATE.MERGE);
						MergeFromOldVersion();
					}
                    
					// Step 4 Finalize
					ChangeState(STATE.FINALIZE);
					MoveToFinalLocation();
					PrepareUpdateMarker();
					ChangeState(STATE.SUCCESS);

					return;
				}
				//else failure 
			}
			catch(Exception ex)
			{
				Log.Error("Update failed: " + this.ToString(), ex);
			}

			ChangeState(STATE.FAIL);
			return;
		}

		private string Download(string url) 
		{
			if(!Directory.Exists(WorkspaceDir)) Directory.CreateDirectory(WorkspaceDir);
			string zipFile = Path.Combine(WorkspaceDir, "__downloaded.zip");

			AsyncHTTPRequest req = new AsyncHTTPRequest(url, zipFile, 30000000);
			_HttpRequestState = req.State;

			req.OnProgress += OnHTTPProgress;

			req.Start();

			// A failed download returns null, and Run turns that into FAIL without an exception.
			if(req.State.Failed) return null;

			return zipFile;
		}

		/**
		 * Simple passed through progress
		 * */
		private void OnHTTPProgress(object sender, AsyncHTTPRequest.ProgressEventArgs args)
		{
			if(OnDownloadProgress != null) OnDownloadProgress(this, new DownloadProgressEventArgs());
		}

		private void PrepareZipFile(string zipFileName)
		{
			Util.Unzip(zipFileName, WorkspaceDir);
		}

		private void MergeFromOldVersion()
		{
			// Copying with overwrite false keeps every file the package supplied and adds only the
			// old version's extra files.
			if (!Directory.Exists(UpdateEntry.CurrentAppEntry.Path)) return; //Dont merge if old path does not exist!!

			// Merge only the files and folder
			MergeDirectory(UpdateEntry.CurrentAppEntry.Path, WorkspaceDir, false);

			// remove deleted files
			RemoveDeletedFiles();
		}

		/// <summary>
		/// Reads ___deleted_files from the workspace, one path per line relative to it, and skips
		/// blank lines. Each entry is removed whether it names a folder or a file, so files the new
		/// version dropped are not carried over from the old one.
		/// </summary>
		private void RemoveDeletedFiles()
		{
			string details = WorkspaceDir + "\\___deleted_files";

			if (!File.Exists(details)) return;

			string[] lines = File.ReadAllLines(details);
			foreach (string line in lines)
			{
				string entry = line.Trim();
				if (entry.Length == 0) continue;

				Config.Log.Debug("Entry to Delete: " + entry);

				string absEntry = Path.GetFullPath(WorkspaceDir + "\\" + entry);

				if (Directory.Exists(absEntry))
				{
					Config.Log.Debug("Deleting directory " + absEntry);
					Directory.Delete(absEntry, true);
				}
				if (File.Exists(absEntry))
				{
					Config.Log.Debug("Deleting File " + absEntry);
					File.Delete(absEntry);
				}
			}

		}

		/**
		 * recursively merges the sourcePath to targetPath
		 * */
		private void MergeDirectory(string sourcePath, string targetPath, bool overwrite)
		{
			// Copy all the files & Replaces any files with the same name
			string[] filePaths = Directory.GetFiles(sourcePath);

			// Create destination directory
			if (!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);

			foreach (string filePath in filePaths)
			{
				string fileName = Path.GetFileName(filePath);
				string destinationFilePath = Path.Combine(targetPath, fileName);

				// With overwrite false, an existing destination file is left as it is; with true,
				// it is replaced.
				if (overwrite || !File.Exists(destinationFilePath))
				{
					Config.Log.Debug("Copying file: " + filePath + " to " + destinationFilePath);
					File.Copy(filePath, destinationFilePath, overwrite);
				}
			}

			string[] subDirectoryPaths = Directory.GetDirectories(sourcePath);
			foreach (string subDirectoryPath in subDirectoryPaths)
			{
				string subDirectoryName = Path.GetFileName(subDirectoryPath);
				string destinationSubDirectory = Path.Combine(targetPath, subDirectoryName);
				MergeDirectory(subDirectoryPath, destinationSubDirectory, overwrite);
			}
		}

		private void MoveToFinalLocation()
		{
			// delete the deleted files list file. Cannot move this to new dir.
			string deletedFiles = WorkspaceDir + "\\___deleted_files";

			Config.Log.Debug("Deleting " + deletedFiles);
			if(File.Exists(deletedFiles)) File.Delete(deletedFiles);

			// Copies into the final folder with overwriting; files already there that the
			// workspace lacks are kept.
			MergeDirectory(WorkspaceDir, UpdateEntry.FinalPath, true);
		}

		/**
		 * Creates a marker file telling the application has already been updated
		 * */
		private void PrepareUpdateMarker()
		{
			string NL = "\r\n";
			string content = string.Join(NL, new String[] { "old:" + UpdateEntry.CurrentAppEntry.Version,
				"merge:" + UpdateEntry.RequiresMerge});

			// Example content: "old:1.2" and "merge:True" on two lines, recording the replaced
			// version and whether merging was requested.
			File.WriteAllText(UpdateMarkerFilePath, content);
		}

		private void ChangeState(STATE state)
		{
			_CurrentState = state;
			Log.Debug("StateChange: " + this.ToString());

			//If success or fail, kill thread object
			if (state == STATE.SUCCESS || state == STATE.FAIL) _Thread = null;

			// Handlers run on the calling thread: the caller's thread for INIT and the worker for
			// later states. Because _Thread is already cleared, a handler may call StartUpdate
			// again from inside this event.
			if (OnStateChanged != null) OnStateChanged(this, new StateChangedEventArgs(state));
		}

		public override string ToString()
		{
			return string.Format("App: {0}, New Version: {1}, State: {2}, RetryCount: {3}, Url: {4}",
				UpdateEntry.AppName, UpdateEntry.UpdateVersion, this.CurrentState, this.RetryCount, UpdateEntry.UpdateUrl);
		}

	}
}
