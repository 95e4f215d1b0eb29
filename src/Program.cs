/*
 * Calls DpiHelper.EnablePerMonitorV2 and sets up visual styles before any form exists, then runs
 * Form1's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace SaaS.OfficialWebSite.Screenshot
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            DpiHelper.EnablePerMonitorV2();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
