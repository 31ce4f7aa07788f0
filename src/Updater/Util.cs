using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;
using Config;

namespace Updater
{
	public static class Util
	{
		public static void Unzip(string zipFile, string targetDir)
		{
			ZipFile.ExtractToDirectory(zipFile, targetDir);
		}

		public static List<UpdateEntry> CheckUpdates()
		{
			return ReadUpdatesFromFile(ConfigFile.UpdateCheckUrl);
		}

		/// <summary>
		/// Reads the update list, a file path or an http url:
		/// &lt;updates&gt;&lt;update name="" version="" url="" merge="true|false (optional)" /&gt;&lt;/updates&gt;.
		/// Gives null when the list cannot be read.
		/// </summary>
		public static List<UpdateEntry> ReadUpdatesFromFile(string fileName)
		{
			try
			{
				XmlDocument xml = new XmlDocument();
				xml.Load(fileName);

				List<UpdateEntry> updates = new List<UpdateEntry>();
				foreach (XmlElement node in xml.SelectNodes("//update"))
				{
					string name = node.GetAttribute("name");
					Version version = new Version(node.GetAttribute("version"));
					string url = node.GetAttribute("url");

					if (node.HasAttribute("merge")) updates.Add(new UpdateEntry(name, version, url, bool.Parse(node.GetAttribute("merge"))));
					else updates.Add(new UpdateEntry(name, version, url));
				}
				return updates;
			}
			catch (Exception ex)
			{
				Log.Error("Failed to read updates from " + fileName, ex);
				return null;
			}
		}
	}
}
