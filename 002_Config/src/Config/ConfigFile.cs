/*
 * Holds process-wide settings that the static constructor reads once from an XML file, found by
 * walking up from the running executable's folder. Loading fills Apps from every app element. It
 * also replaces the two URLs when matching elements carry a url attribute, and keeps the built-in
 * defaults otherwise. Update writes app entries back to that same file, and ToAbsolutePath
 * resolves relative paths against the file's folder. Every member relies on ConfigFilePath having
 * been set first.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml;

namespace Config
{
	public class ConfigFile
	{
		private static string CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

		public static Dictionary<string, App> Apps;
		private static string ConfigFileName = "Talk.to.config.xml";
		private static string ConfigFilePath;

		private static string _UpdateCheckUrl = "http://updates.example/desktop/hydra/updateCheck";
		public static string UpdateCheckUrl { get { return _UpdateCheckUrl; } }

		private static string _TorroLixShellUrl = "https://shell.example/web";
		public static string InstallationRootPath { get { return Path.GetDirectoryName(ConfigFilePath); } }
		public static string TorroLixShellUrl { get { return _TorroLixShellUrl; } }

		static ConfigFile() { Load(); }

		private static void Load()
		{
			FindInstallRoot();
			_Load();
		}

		private static void FindInstallRoot()
		{
			DirectoryInfo dir = new DirectoryInfo(
					Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));

			// Climbs one directory per pass until the file is found. Reaching the root without
			// finding it throws, which makes the type's static initialization fail.
			while (true)
			{
				ConfigFilePath = Path.Combine(dir.FullName, ConfigFileName);
				if (File.Exists(ConfigFilePath)) break;

				if(dir.Parent == null) throw new Exception("Config file not found: " + ConfigFileName);
				dir = dir.Parent;
			}
		}

		private static void _Load()
		{
			Apps = new Dictionary<string, App>();

			XmlDocument xml = new XmlDocument();
			xml.Load(ConfigFilePath);

			foreach (XmlNode node in xml.SelectNodes("//app"))
			{
				string name = node.Attributes["name"].Value;
				string version = node.Attributes["version"].Value;
                string appPath = ToAbsolutePath(node.Attributes["path"].Value);

				// Dictionary.Add throws on a repeated name, and new Version throws on a malformed
				// version string; either one stops loading.
				Apps.Add(name, new App(name, new Version(version), appPath));
			}

			_UpdateCheckUrl = selectAttribute(xml, "updateCheckUrl", "url") ?? _UpdateCheckUrl;
			_TorroLixShellUrl = selectAttribute(xml, "shellUrl", "url") ?? _TorroLixShellUrl;
		}

		private static string selectAttribute(XmlDocument xml, string nodeName, string attributeName)
		{
			XmlNode node = xml.SelectSingleNode("//" + nodeName + "/@" + attributeName);
			return node != null ? node.Value : null; // returns null        
		}

		public static void Update(App[] apps)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(ConfigFilePath);

			foreach( App app in apps )
			{
				XmlElement node = null;
				foreach (XmlElement candidate in doc.SelectNodes("//apps/app"))
				{
					if (candidate.GetAttribute("name") == app.Name) { node = candidate; break; }
				}

				// Apps with no matching element get a new one under the first apps element;
				// existing elements keep any other attributes they have.
				if(node == null)
				{
					// node does not exist. create it
					node = doc.CreateElement("app");
					doc.SelectSingleNode("//apps").AppendChild(node);
				}

				node.SetAttribute("name", app.Name);
				node.SetAttribute("path", app.Path);
				node.SetAttribute("version", app.Version.ToString());
			}

			// Keeps a backup, saves to a temporary file and only then replaces the original, so a
			// failed save leaves the existing file in place.
			File.Copy(ConfigFilePath, ConfigFilePath + ".backup", true);
			doc.Save(ConfigFilePath + ".temp");
			File.Delete(ConfigFilePath);
			File.Move(ConfigFilePath + ".temp", ConfigFilePath);
		}

		public static string ToAbsolutePath(string appPath)
		{
			if (Path.IsPathRooted(appPath)) return appPath;

			DirectoryInfo dirInfo = Directory.GetParent(ConfigFilePath);
			// Example: with the file in C:\root and appPath "a\1.0", the result is C:\root\a\1.0.
			// GetFullPath also collapses any ".." segments.
			return Path.GetFullPath(dirInfo + @"\" + appPath);
		}
	}
}
