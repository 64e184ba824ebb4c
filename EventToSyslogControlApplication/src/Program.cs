/*
 * Starts the Windows Forms app on a single-threaded apartment thread with visual styles enabled
 * and runs Form1 until it closes; the empty catch discards any escaping exception, so the process
 * ends silently.
 */
using System;
using System.Windows.Forms;
using EventToSyslogControlApplication;

namespace EventToSyslogControlApplication
{
    static class Program
    {
        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            catch { }
        }
    }
}
