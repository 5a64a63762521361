// Stand-in for the HMI program AmzServer (a host program): a window captioned AmazonServer that closes when asked.
using System;
using System.Windows.Forms;

namespace AmzServer
{
    static class AmzServer
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "AmazonServer" });
        }
    }
}
