using System;
using System.Collections.Generic;
using System.Threading;
using Config;

namespace Updater
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Coordinator coordinator = new Coordinator();
			ManualResetEvent completed = new ManualResetEvent(false);
			coordinator.OnProgress += (sender, e) => { if (e.Completed) completed.Set(); };

			// An update list file may be given; else the list is read from the update server.
			if (args.Length > 0) coordinator.StartFromFile(args[0]);
			else coordinator.Start();
			completed.WaitOne();

			List<App> updatedApps = new List<App>();
			foreach (AppUpdater updater in coordinator.Updaters)
			{
				Console.WriteLine(updater.ToString());
				if (updater.CurrentState == AppUpdater.STATE.SUCCESS)
				{
					UpdateEntry update = updater.UpdateEntry;
					updatedApps.Add(new App(update.AppName, update.UpdateVersion, update.FinalPath));
				}
			}

			// Apps not in the config are added, so the next start uses the new versions.
			if (updatedApps.Count > 0) ConfigFile.Update(updatedApps.ToArray());
		}
	}
}
