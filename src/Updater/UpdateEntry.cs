/*
 * Describes one pending update and derives its folders from the installation root. The workspace
 * sits under __update_workspace and the final folder under the root, both keyed by app name and
 * new version. It pairs the update with the app's current entry from ConfigFile.Apps, or with a
 * version 0.0 placeholder when the app is not listed.
 */
using System;
using System.IO;
using Config;

namespace Updater
{
	public class UpdateEntry
	{
		public readonly String AppName;
		public readonly Version UpdateVersion;
		public readonly String UpdateUrl;
		public readonly bool RequiresMerge;
		public readonly Config.App CurrentAppEntry;
		public readonly String WorkspacePath;
		public readonly String FinalPath;
		static String WorkspaceRoot = Path.Combine(Config.ConfigFile.InstallationRootPath, @"__update_workspace\");

		public UpdateEntry(String name, Version version, String url, bool merge)
		{
			this.AppName = name;
			this.UpdateVersion = version;
			this.UpdateUrl = url;
			this.RequiresMerge = merge;            

			this.WorkspacePath = String.Join(
				@"\", new String[] { WorkspaceRoot, this.AppName, this.UpdateVersion.ToString() }) + "\\";

			FinalPath = Path.Combine(Config.ConfigFile.InstallationRootPath,
				String.Join("\\", new String[] { this.AppName, this.UpdateVersion.ToString() }));

			if (Config.ConfigFile.Apps.ContainsKey(AppName)) CurrentAppEntry = Config.ConfigFile.Apps[AppName];
			else CurrentAppEntry = Config.App.New(AppName);
		}

		public UpdateEntry(String name, Version version, String url) : this(name, version, url, false) { }
	}
}
