using System;
using System.Windows.Forms;

namespace Autotweeting
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new AutoTwitter());
        }
    }
}
