using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class LaunchTests
    {
        [Fact]
        public void LaunchFindsConfigInParentAndStartsUtilStarterWithArguments()
        {
            Install install = new Install();

            // Launch.exe is placed in bin/, so the config has to be found one folder up; "p q" is
            // passed as a single argument.
            install.Run("Launch.exe", "bin/Launch.exe", "p q", "r");

            // The starter log is expected to show util/1.0 as its working folder and each argument
            // in brackets, so "p q" arrives as one argument.
            Assert.Equal(install.PathOf("util/1.0") + " [p q] [r]\n", install.WaitForText("util/1.0/starter.log"));
            Assert.EndsWith("DEBUG: Started starter.exe p q r", Assert.Single(install.LogLines("Launch")));
        }

        [Fact]
        public void FailedStartIsLoggedAndLaunchStillExitsNormally()
        {
            Install install = new Install();
            File.Delete(install.PathOf("util/1.0/starter.exe"));

            install.Run("Launch.exe", "Launch.exe");

            string[] lines = install.LogLines("Launch");
            Assert.Contains(lines, line => line.EndsWith("ERROR: Failed to start starter.exe "));
            // Every log line must start with eight digits, a space, then hh:mm:ss and a colon.
            Assert.All(lines, line => Assert.Matches(@"^\d{8} \d\d:\d\d:\d\d:", line));
        }

        [Fact]
        public void LogFilesOlderThanFiveDaysAreDeletedAtStart()
        {
            Install install = new Install();
            Directory.CreateDirectory(install.PathOf("logs/Launch"));
            File.WriteAllText(install.PathOf("logs/Launch/old.log"), "");
            // 5.5 days is past the five-day limit and 4 days is within it, so these two files
            // bracket the cut-off.
            File.SetLastWriteTime(install.PathOf("logs/Launch/old.log"), DateTime.Now.AddDays(-5.5));
            File.WriteAllText(install.PathOf("logs/Launch/recent.log"), "");
            File.SetLastWriteTime(install.PathOf("logs/Launch/recent.log"), DateTime.Now.AddDays(-4));

            install.Run("Launch.exe", "Launch.exe");

            Assert.False(File.Exists(install.PathOf("logs/Launch/old.log")));
            Assert.True(File.Exists(install.PathOf("logs/Launch/recent.log")));
        }
    }
}
