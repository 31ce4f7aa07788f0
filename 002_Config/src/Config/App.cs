/*
 * Represents one installed application as a name, a version and an absolute folder, and launches
 * programs from that folder. New builds a placeholder entry at version 0.0. Its folder, for
 * example "<config dir>\name\0.0", is resolved against the configuration file's folder, so
 * ConfigFile must have loaded first.
 */
using System;
using System.Diagnostics;
using System.IO;
using Config;

namespace Config
{
	public class App
	{
		public readonly string Name;
		public readonly Version Version;
		public readonly string Path;

		public App(string name, Version version, string absolutePath)
		{
			this.Name = name;
			this.Version = version;
			this.Path = absolutePath;
		}

		public static Config.App New(string name)
		{
			Version nilVersion = new Version(0,0);
			return new Config.App(name, nilVersion, Config.ConfigFile.ToAbsolutePath(name + "\\" + nilVersion.ToString()));
		}

		public Process Start(String command, String[] arguments)
		{
			string commandPath = System.IO.Path.Combine(this.Path, command);

			ProcessStartInfo sInfo = new ProcessStartInfo(commandPath);
			// The working directory is the command's own folder. A command given with a subfolder
			// therefore runs from that subfolder, not from Path.
			sInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(commandPath);
			sInfo.Arguments = string.Join(" ", arguments);
			sInfo.UseShellExecute = false;

			Process process;
			try
			{
				process = Process.Start(sInfo);
				Log.Debug(String.Format("Started {0} {1}", command, string.Join(" ", arguments)));
			}
			catch (Exception ex)
			{
				Log.Error(String.Format("Failed to start {0} {1}", command, string.Join(" ", arguments)), ex);
				throw ex;
			}

			return process;
		}
	}
}
