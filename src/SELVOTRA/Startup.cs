/*
 * Entry point that runs frmMain as the application's main Windows Forms window.
 */
using System;
using System.Windows.Forms;

namespace SELVOTRA
{
	public class startup
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Application.Run(new frmMain());
        }
    }
}
