/*
 * Sets up Windows Forms rendering, loads launcher.json from the base directory into a config, then
 * runs the launcher form with it.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DorlaRex
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, so it stays ahead of loading and the form.
            Application.SetCompatibleTextRenderingDefault(false);
            LauncherConfig config = LauncherConfig.Load(Path.Combine(LauncherConfig.BaseDirectory, "launcher.json"));
            Application.Run(new LauncherForm(config));
        }
    }
}
