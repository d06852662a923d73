using System;
using System.Windows.Forms;

namespace DraraNia
{
    static class Program
    {
        /// <summary>
        /// Runs the main window until the program exits.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SyncMainForm());
        }
    }
}
