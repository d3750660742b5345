/*
 * Sets the application's identity, then passes the command line to KitProgram.Run, which builds
 * MainWindow from the --demo flag and --report option.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Driver Inspector", "drivers", "1.0");
            return KitProgram.Run(args, a =>
                new MainWindow(KitProgram.HasFlag(a, "--demo"), KitProgram.Option(a, "--report")));
        }
    }
}
