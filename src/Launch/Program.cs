/*
 * Runs starter.exe from the configured "util" app's folder with every command-line argument passed
 * through; a start failure has already been logged by Start.
 */
using System;
using Config;

namespace Launch
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Config.App app = Config.ConfigFile.Apps["util"];
            try
            {
                app.Start("starter.exe", args);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
