/*
 * Finds and reads the launcher's XML config and holds the app table and two URLs as static state.
 * The static constructor runs on first use of the class. FindInstallRoot walks upward from the
 * running executable's folder until the config file turns up, and it sets ConfigFilePath, which
 * _Load, ToAbsolutePath, InstallationRootPath and Update all rely on. _Load rebuilds Apps from the
 * app elements and replaces each URL default only when its attribute is present. Update writes
 * apps back into the same file after keeping a backup copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace Config
{
    public class ConfigFile
    {
        private static string CurrentDirectory;

        /// <summary>
        /// Keyed by each app's name attribute; a repeated name makes Dictionary.Add throw during
        /// loading.
        /// </summary>
        public static Dictionary<string, App> Apps;
        private static string ConfigFileName = "Launch.config.xml";
        private static string ConfigFilePath;

        private static string _UpdateCheckUrl = "http://updates.example/desktop/hydra/updateCheck";
        public static string UpdateCheckUrl { get { return _UpdateCheckUrl; } }

        // directory containing config file; should also contain "apps"
        public static string InstallationRootPath { get { return Path.GetDirectoryName(ConfigFilePath); } }

        private static string _TorroLixShellUrl= "https://shell.example/web";
        public static string TorroLixShellUrl { get { return _TorroLixShellUrl; } }

        static ConfigFile()
        {
            CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // Any exception here, such as a missing config file, surfaces as a
            // TypeInitializationException on every use of the class.
            Load();
        }

        private static void Load()
        {
            FindInstallRoot();
            _Load();
        }

        private static void FindInstallRoot()
        {
            // start with dir of main exe; traverse up until the config file is found

            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            // Example: for an executable in C:\root\bin the loop checks C:\root\bin, then C:\root,
            // and throws once the drive root has no parent.
            while (true)
            {
                ConfigFilePath = Path.Combine(dir.FullName, ConfigFileName);
                if (File.Exists(ConfigFilePath))
                {
                    break;
                }

                if (dir.Parent == null)
                {
                    throw new Exception("Config file not found: " + ConfigFileName);
                }

                dir = dir.Parent;
            }
        }

        private static void _Load()
        {
            Apps = new Dictionary<string, App>();

            XmlDocument configFile = new XmlDocument();
            configFile.Load(ConfigFilePath);

            foreach (XmlNode xmlApp in configFile.SelectNodes("//app"))
            {
                // Each app element needs name, version and path attributes; a missing one makes
                // the indexer return null and this read throw, and Version needs at least
                // "major.minor".
                string name = xmlApp.Attributes["name"].Value;
                string version = xmlApp.Attributes["version"].Value;
                // path is absolute or relative to config file
                string absolutePath = ToAbsolutePath(xmlApp.Attributes["path"].Value);

                Apps.Add(name, new App(name, new Version(version), absolutePath));
            }

            // look for further URLs to read
            _UpdateCheckUrl = selectAttribute(configFile, "updateCheckUrl", "url") ?? _UpdateCheckUrl;
            _TorroLixShellUrl = selectAttribute(configFile, "shellUrl", "url") ?? _TorroLixShellUrl;
        }

        private static string selectAttribute(XmlDocument xml, string nodeName, string attributeName)
        {
            // With the leading "//" the XPath matches the element anywhere in the document, and
            // only the first match is used.
            XmlNode selected = xml.SelectSingleNode("//"+nodeName+"/@"+attributeName);
            if (selected != null)
            {
                return selected.Value;
            }
            return null;
        }

        // Apps not in config are added.
        public static void Update(App[] apps)
        {
            XmlDocument configFile = new XmlDocument();
            configFile.Load(ConfigFilePath);

            foreach (App app in apps)
            {
                XmlElement xmlApp = null;
                // Only app elements under an apps element are searched, and the first one with a
                // matching name is reused.
                foreach (XmlElement candidate in configFile.SelectNodes("//apps/app"))
                {
                    if (candidate.GetAttribute("name") == app.Name)
                    {
                        xmlApp = candidate;
                        break;
                    }
                }
                if (xmlApp == null)
                {
                    xmlApp = configFile.CreateElement("app");
                    // New apps go under the first apps element, so the file must already contain
                    // one.
                    configFile.SelectSingleNode("//apps").AppendChild(xmlApp);
                }

                xmlApp.SetAttribute("name", app.Name);
                // The stored path is the app's absolute path, even if the original entry was
                // relative.
                xmlApp.SetAttribute("path", app.Path);
                xmlApp.SetAttribute("version", app.Version.ToString());
            }

            // back it up first, as a safety measure
            File.Copy(ConfigFilePath, ConfigFilePath + ".backup", true);

            // Saving to a separate file first means the original is removed only after the new
            // content is fully written.
            configFile.Save(ConfigFilePath + ".temp");

            File.Delete(ConfigFilePath);
            File.Move(ConfigFilePath + ".temp", ConfigFilePath);
        }

        // path is absolute or relative to config file
        public static string ToAbsolutePath(string appPath)
        {
            if (Path.IsPathRooted(appPath))
            {
                return appPath;
            }

            DirectoryInfo configDir = Directory.GetParent(ConfigFilePath);
            return Path.GetFullPath(configDir + "\\" + appPath);
        }
    }
}
