/*
 * Opens the support request window from its xib with a GuiService for the agent address in the
 * first argument, or the local default, then runs the event loop.
 */
using AppKit;
using AlveNix.Cag.Core.Agent;

namespace Tray_Mac
{
	static class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			var controller = new NSWindowController ("SupportRequestWindow");
			((SupportRequestWindow) controller.Window).SetGuiService (new GuiService (args.Length > 0 ? args [0] : "http://localhost:8765/"));
			controller.ShowWindow (controller);
			NSApplication.SharedApplication.Run ();
		}
	}
}
