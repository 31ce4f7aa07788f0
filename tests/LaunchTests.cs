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

            install.Run("Launch.exe", "bin/Launch.exe", "hello", "world");

            Assert.Equal(install.PathOf("util/1.0") + " [hello] [world]\n", install.WaitForText("util/1.0/starter.log"));
            Assert.EndsWith("DEBUG: Started starter.exe hello world", Assert.Single(install.LogLines("Launch")));
        }

        [Fact]
        public void FailedStartIsLoggedAndLaunchStillExitsNormally()
        {
            Install install = new Install();
            File.Delete(install.PathOf("util/1.0/starter.exe"));

            install.Run("Launch.exe", "Launch.exe");

            Assert.Contains(install.LogLines("Launch"), line => line.EndsWith("ERROR: Failed to start starter.exe "));
        }
    }
}
