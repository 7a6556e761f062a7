using System;
using System.Windows.Forms;

namespace Autotweeting
{
    static class Program
    {
        /// <summary>
        /// Starts the tray window. ShowInTaskbar is set before the window exists: changing it later
        /// recreates the window, and under Mono a minimized window is then never mapped again, so
        /// the Load handler would hang on its own assignment, which now changes nothing.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new AutoTwitter { ShowInTaskbar = false });
        }
    }
}
