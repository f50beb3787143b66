/*
 * Entry point that runs MainForm on the single-threaded apartment thread Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace FC_MOD_Manager_Server
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
