/*
 * Runs the bundled Launch.Update.exe against the test UpdateServer and checks what it leaves
 * behind: the state printed for each app, the unpacked version folders, the updated___ marker, the
 * config's app entries and its backup. Each test builds an Install that points at the server's
 * port, publishes an update list and zips, runs the updater, then reads files and server.Requests.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Reloads the config from disk on every call so it sees what the updater wrote, and gives
        /// null when no apps/app element has that name.
        /// </summary>
        static XmlElement ConfigApp(Install install, string name)
        {
            XmlDocument config = new XmlDocument();
            config.Load(install.ConfigPath);
            return (XmlElement)config.SelectSingleNode("//apps/app[@name='" + name + "']");
        }

        [Fact]
        public void UpdatesFromServerMergeIntoNewVersionsAndTheConfigNamesThem()
        {
            using UpdateServer server = new UpdateServer();
            Install install = new Install(server.Port);
            File.WriteAllText(install.PathOf("util/1.0/obsolete.txt"), "old");
            server.Files["/updateCheck"] = UpdateServer.List(
                "<update name='util' version='1.1' url='" + server.Url + "/util-1.1.zip' merge='true' />",
                "<update name='tools' version='2.0' url='" + server.Url + "/tools-2.0.zip' />");
            // The ___deleted_files entry lists obsolete.txt. After the merge of 1.0 into 1.1, that
            // file and the list itself are expected to be gone, while starter.exe carried over
            // from 1.0 remains.
            server.Files["/util-1.1.zip"] = UpdateServer.Zip("readme.txt", "new", "___deleted_files", "obsolete.txt\n");
            server.Files["/tools-2.0.zip"] = UpdateServer.Zip("tool.txt", "tool");

            string output = install.Run("Launch.Update.exe", "Launch.Update.exe");

            Assert.Contains("App: util, New Version: 1.1, State: SUCCESS", output);
            Assert.Contains("App: tools, New Version: 2.0, State: SUCCESS", output);
            Assert.Equal("new", File.ReadAllText(install.PathOf("util/1.1/readme.txt")));
            Assert.True(File.Exists(install.PathOf("util/1.1/starter.exe")));
            Assert.False(File.Exists(install.PathOf("util/1.1/obsolete.txt")));
            Assert.False(File.Exists(install.PathOf("util/1.1/___deleted_files")));
            // updated___ records the old version and the merge flag on lines joined by CRLF;
            // merge:True follows the list's merge='true'.
            Assert.Equal("old:1.0\r\nmerge:True", File.ReadAllText(install.PathOf("util/1.1/updated___")));
            Assert.Equal("tool", File.ReadAllText(install.PathOf("tools/2.0/tool.txt")));
            Assert.Equal("1.1", ConfigApp(install, "util").GetAttribute("version"));
            // The stored path is expected to have a backslash before the version folder, whatever
            // the platform's separator is.
            Assert.Equal(install.PathOf("util") + "\\1.1", ConfigApp(install, "util").GetAttribute("path"));
            Assert.Equal("2.0", ConfigApp(install, "tools").GetAttribute("version"));
            Assert.True(File.Exists(install.ConfigPath + ".backup"));

            // A second run, of Launch.exe, checks that the rewritten config now points the
            // launcher at util/1.1.
            install.Run("Launch.exe", "Launch.exe", "next");

            Assert.Equal(install.PathOf("util/1.1") + " [next]\n", install.WaitForText("util/1.1/starter.log"));
        }

        [Fact]
        public void UpdateListFileGivenAsArgumentIsUsed()
        {
            using UpdateServer server = new UpdateServer();
            Install install = new Install(server.Port);
            File.WriteAllBytes(install.PathOf("updates.xml"), UpdateServer.List(
                "<update name='util' version='1.1' url='" + server.Url + "/util-1.1.zip' />"));
            server.Files["/util-1.1.zip"] = UpdateServer.Zip("readme.txt", "new");

            string output = install.Run("Launch.Update.exe", "Launch.Update.exe", install.PathOf("updates.xml"));

            Assert.Contains("App: util, New Version: 1.1, State: SUCCESS", output);
            // The absence of any /updateCheck request shows that the file given as an argument
            // replaced the server's list; with no merge attribute, the marker records merge:False.
            Assert.DoesNotContain("/updateCheck", server.Requests);
            Assert.Equal("old:1.0\r\nmerge:False", File.ReadAllText(install.PathOf("util/1.1/updated___")));
            Assert.Equal("1.1", ConfigApp(install, "util").GetAttribute("version"));
        }

        [Fact]
        public void FailedDownloadIsTriedThreeTimesAndLeavesTheConfig()
        {
            using UpdateServer server = new UpdateServer();
            Install install = new Install(server.Port);
            server.Files["/updateCheck"] = UpdateServer.List(
                "<update name='util' version='1.1' url='" + server.Url + "/missing.zip' />");
            string config = File.ReadAllText(install.ConfigPath);

            string output = install.Run("Launch.Update.exe", "Launch.Update.exe");

            Assert.Contains("App: util, New Version: 1.1, State: FAIL", output);
            // Each request for the missing zip gets a 404, and exactly three are expected before
            // the state becomes FAIL; the config text must stay unchanged.
            Assert.Equal(3, server.Requests.Count(path => path == "/missing.zip"));
            Assert.Equal(config, File.ReadAllText(install.ConfigPath));
        }

        [Fact]
        public void UnreadableUpdateListIsLoggedAndUpdatesNothing()
        {
            using UpdateServer server = new UpdateServer();
            Install install = new Install(server.Port);
            string config = File.ReadAllText(install.ConfigPath);

            string output = install.Run("Launch.Update.exe", "Launch.Update.exe");

            // No /updateCheck is registered, so fetching the list gets a 404; the updater prints
            // nothing and the error goes to the Launch log.
            Assert.Equal("", output);
            Assert.Contains(install.LogLines("Launch"), line => line.Contains("ERROR: Failed to read updates from " + server.Url + "/updateCheck"));
            Assert.Equal(config, File.ReadAllText(install.ConfigPath));
        }

        [Fact]
        public void AppAlreadyUpdatedIsNotDownloadedAgain()
        {
            using UpdateServer server = new UpdateServer();
            Install install = new Install(server.Port);
            Directory.CreateDirectory(install.PathOf("util/1.1"));
            // An existing updated___ marker in util/1.1 is expected to make the app count as done:
            // SUCCESS is reported even though the zip, which the server does not hold, is never
            // requested.
            File.WriteAllText(install.PathOf("util/1.1/updated___"), "old:1.0\r\nmerge:False");
            server.Files["/updateCheck"] = UpdateServer.List(
                "<update name='util' version='1.1' url='" + server.Url + "/util-1.1.zip' />");

            string output = install.Run("Launch.Update.exe", "Launch.Update.exe");

            Assert.Contains("App: util, New Version: 1.1, State: SUCCESS", output);
            Assert.DoesNotContain("/util-1.1.zip", server.Requests);
        }
    }
}
