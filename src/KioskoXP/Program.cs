/*
 * Starts the kiosk form with the first command-line argument as its options, or "mini" when none
 * is given, and lets only one instance run.
 */
#region Using Directives

using System;
using System.Threading;
using Gateway;
using System.Windows.Forms;

#endregion

namespace KioskoXP
{
	static class Program
	{
		[STAThread]
		static void Main (string [] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			string options = (args != null && args.Length > 0 ? args[0] : "mini");

			Boolean firstInstance;
			// The mutex is created already owned, and firstInstance is false when another process
			// holds the name.
			Mutex singletonMutex = new Mutex(true, "pelnotro.kioskoxp", out firstInstance );
			if ( !firstInstance ) { MessageBox.Show( "Another instance of Pelnotro KioskoXP is already running." ); return; }
			Application.Run(new KioskoXP(options));
			// Keeps the mutex alive until the form closes, so the name stays held.
			GC.KeepAlive(singletonMutex);
		}
	}
}
