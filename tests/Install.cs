using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A fresh install folder as a user gets it from build.sh: the sample config (its port
    /// replaced), the stand-in starter in util/1.0 and the bundled programs, run with MONO_IOMAP=all.
    /// </summary>
    sealed class Install
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        public readonly string Root = Directory.CreateTempSubdirectory("launch-test-").FullName;

        public Install(int port = 8080)
        {
            string config = File.ReadAllText(Path.Combine(Repo, "src", "Launch", "Launch.config.xml"));
            File.WriteAllText(ConfigPath, config.Replace(":8080/", ":" + port + "/"));
            Directory.CreateDirectory(PathOf("util/1.0"));
            File.Copy(Path.Combine(Repo, "stubs", "starter.exe"), PathOf("util/1.0/starter.exe"));
        }

        public string ConfigPath { get { return PathOf("Launch.config.xml"); } }

        public string PathOf(string relativePath)
        {
            return Path.Combine(Root, relativePath);
        }

        /// <summary>Copies install/&lt;program&gt; to the given place and runs it there; gives what it printed.</summary>
        public string Run(string program, string relativePath, params string[] arguments)
        {
            string exe = PathOf(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(Repo, "install", program), exe, true);

            ProcessStartInfo start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, WorkingDirectory = Root };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(60000), program + " did not end");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        /// <summary>Waits for a file that a started program writes after the launcher has ended.</summary>
        public string WaitForText(string relativePath)
        {
            for (int i = 0; i < 100 && !File.Exists(PathOf(relativePath)); i++) Thread.Sleep(100);
            return File.ReadAllText(PathOf(relativePath));
        }

        public string[] LogLines(string program)
        {
            string[] logs = Directory.GetFiles(PathOf("logs/" + program), "*.log");
            Assert.Single(logs);
            return File.ReadAllLines(logs[0]);
        }
    }
}
