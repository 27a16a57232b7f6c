/*
 * Shows the UpgradeVersion form and runs the message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace TorteVik
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new UpgradeVersion());
        }
    }
}
