/*
 * Checks for the six arguments the usage line names and runs the Host window on them until it
 * closes; with fewer arguments it exits with 2 and opens no window.
 */
using System;
using System.Windows.Forms;

namespace NeonDeployer
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: NeonDeployer <html> <meta.json> <ipc-dir> <title> <width> <height>");
                return 2;
            }
            Application.EnableVisualStyles();
            Application.Run(new Host(args[0], args[1], args[2], args[3],
                int.Parse(args[4]), int.Parse(args[5])));
            return 0;
        }
    }
}
