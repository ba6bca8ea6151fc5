/*
 * Runs MainForm as the application's window, with visual styles enabled, until it closes.
 */
using System;
using System.Windows.Forms;

namespace 加密资源
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
