using System;
using System.Windows.Forms;

namespace NANCSY
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new NANCSY());
        }
    }
}
