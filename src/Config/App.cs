/*
 * Describes one installed application by name, version and absolute directory, and launches
 * executables from that directory. New builds a version 0.0 app whose directory ConfigFile
 * resolves against the config file's folder. Start joins the directory with a command name and
 * runs that file with its own folder as working directory. It logs each launch through Log and, if
 * the launch fails, logs and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;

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

        public static App New(string name)
        {
            Version version = new Version(0, 0);
            // Example: name "util" gives the relative path "util\0.0", which ToAbsolutePath
            // resolves against the directory holding the config file.
            string path = ConfigFile.ToAbsolutePath(name + "\\" + version.ToString());
            return new App(name, version, path);
        }

        public Process Start(string command, string[] arguments)
        {
            string commandPath = System.IO.Path.Combine(Path, command);

            ProcessStartInfo processStartInfo = new ProcessStartInfo(commandPath);
            // The started program runs in its own folder, so relative paths it opens resolve
            // beside the executable.
            processStartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(commandPath);
            // Each argument is quoted, so one containing a space arrives as one.
            processStartInfo.Arguments = string.Join(" ", Array.ConvertAll(arguments, argument => "\"" + argument.Replace("\"", "\\\"") + "\""));
            // The file is run directly as an executable rather than opened through the shell.
            processStartInfo.UseShellExecute = false;
            Process process;

            try
            {
                process = Process.Start(processStartInfo);
                Log.Debug(string.Format("Started {0} {1}", command, string.Join(" ", arguments)));
            }
            catch (System.Exception ex)
            {
                Log.Error(string.Format("Failed to start {0} {1}", command, string.Join(" ", arguments)), ex);
                // A bare throw keeps the original exception and stack trace after the failure has
                // been logged.
                throw;
            }

            return process;
        }
    }
}
