using System;
using System.Windows;

namespace SkySetup
{
    /// <summary>Start of the setup program; "--uninstall" (the uninstall entry's command) opens the uninstall page.</summary>
    public static class App
    {
        [STAThread]
        static void Main(string[] args)
        {
            new Application().Run(new SetupWindow(Array.IndexOf(args, "--uninstall") >= 0));
        }
    }
}
