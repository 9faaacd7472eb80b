using System;
using System.Windows.Forms;

namespace SedonaUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Form1 started here is the main form and first in OpenForms, which Installer relies
            // on.
            Application.Run(new Form1());
        }
    }
}
