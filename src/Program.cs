/*
 * Runs the SG20Setting form in a single-threaded-apartment message loop.
 */
using System;
using System.Windows.Forms;

namespace SG20Setting
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new SG20Setting());
        }
    }
}
