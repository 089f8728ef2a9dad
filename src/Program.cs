/*
 * Runs the window for the pin in the first argument, defaulting to "hub".
 */
using System;
using System.Windows.Forms;

namespace Hub
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm(args.Length > 0 ? args[0] : "hub"));
        }
    }
}
