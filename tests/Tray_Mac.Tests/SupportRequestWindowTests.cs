/*
 * Tests the support request window through the stub event loop. Run builds the window from the xib
 * as Main does, gives it a GuiService for an agent address and optionally a screenshot, and shows
 * it. It then points Console at a command string and a captured writer and runs the loop until the
 * commands run out. The tests assert on the lines that "show" prints and on the alerts. The submit
 * test also starts the stub agent on a background thread and reads the ticket folder that the
 * agent writes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using AppKit;
using AlveNix.Cag.Core.Agent;
using Xunit;

namespace Tray_Mac.Tests
{
	// each test opens the window from its xib as Main does and types commands into the event loop
	public class SupportRequestWindowTests
	{
		/// <summary>
		/// The submit test's stub agent listens here; the unreachable-agent test uses port 18766
		/// instead, where nothing listens.
		/// </summary>
		const string Agent = "http://localhost:18765/";

		static StringWriter Run (string commands, string screenshot = null, string agent = Agent)
		{
			NSApplication.Init ();
			var controller = new NSWindowController ("SupportRequestWindow");
			var window = (SupportRequestWindow) controller.Window;
			window.SetGuiService (new GuiService (agent));
			// A screenshot given here is sent with the ticket as its own file and is deleted after
			// sending, while chosen attachments stay on disk (see the submit test).
			if (screenshot != null) {
				window.AddScreenshot (screenshot);
			}
			controller.ShowWindow (controller);

			var output = new StringWriter ();
			// Synchronized because the submit test keeps polling this writer after Run has
			// returned, while the confirmation alert is still being written from another thread.
			Console.SetOut (TextWriter.Synchronized (output));
			Console.SetIn (new StringReader (commands));
			// Returns once the StringReader is exhausted, because ReadLine then gives null; any
			// work still pending in the background can still write to the output afterwards.
			NSApplication.SharedApplication.Run ();
			return output;
		}

		/// <summary>
		/// Writes a blank PNG of the given size to the temp folder, so a second call with the same
		/// name overwrites the file.
		/// </summary>
		static string Image (string name, int width, int height)
		{
			string path = Path.Combine (Path.GetTempPath (), name);
			using (var bitmap = new Bitmap (width, height)) {
				bitmap.Save (path, ImageFormat.Png);
			}
			return path;
		}

		/// <summary>
		/// Each path follows its own click, so Choose("x", "y") gives "click
		/// btnChooseFile\nx\nclick btnChooseFile\ny\n".
		/// </summary>
		static string Choose (params string[] paths) => String.Concat (paths.Select (path => $"click btnChooseFile\n{path}\n"));

		[Fact]
		public void OpensTheFormFromTheXib ()
		{
			string form = Run ("show\n").ToString ();

			Assert.StartsWith ("Support Request {200, 200, 480, 640}", form);
			// The window has exactly three outlets that the xib leaves unwired; adding an outlet
			// or a connection changes this count.
			Assert.Equal (3, Regex.Matches (form, "not connected").Count);
			Assert.Contains ("labelSummary NSTextField {0, 38, 440, 20} \"Summary*\"", form);
			Assert.Contains ("selectImpact NSSegmentedControl {0, 0, 400, 24} Just me | My team | My department | Everyone", form);
			Assert.Contains ("btnSubmit NSButton {15, 10, 100, 30} \"Submit\" background 518BC9", form);
			Assert.Contains ("imgFormLogo NSImageView {20, 560, 200, 60} image 200x60", form);
			// The first screenshot row is hidden and sits at y -40 while nothing is attached.
			Assert.Contains ("grpP1 NSBox {0, -40, 440, 40} hidden", form);
		}

		[Fact]
		public void MarksHidesAndStacksTheFieldsAsTheBrandSays ()
		{
			string settings = Path.Combine (AlveNix.Cag.Core.Agent.Environment.GetBrandDir (), "brand.settings");
			string shipped = File.ReadAllText (settings);
			// Overwrites the shared brand settings; the finally block restores the shipped text so
			// that later tests see the normal form.
			File.WriteAllText (settings, "TicketPhoneOptions=mandatory\nTicketEmailOptions=optional\nTicketUrgencyOptions=hide\n");
			try {
				string form = Run ("show\n").ToString ();

				Assert.Contains ("labelPhoneNumber NSTextField {0, 28, 440, 20} \"Phone number*\"", form);
				Assert.Contains ("labelEmail NSTextField {0, 28, 440, 20} \"E-mail (Optional)\"", form);
				Assert.Matches ("boxUrgency NSBox {.*} hidden", form);
				Assert.Contains ("boxDetails NSBox {20, 300, 440, 150}", form);
				// With urgency hidden, the window is 50 points shorter than the 640 it has in the
				// first test.
				Assert.StartsWith ("Support Request {200, 200, 480, 590}", form);
			} finally {
				File.WriteAllText (settings, shipped);
			}
		}

		[Fact]
		public void AttachesUpToThreeScreenshots ()
		{
			// The third screenshot disables Choose File. The thumbnails are the asserted 300x200
			// for the 1200x800 image and 150x150 for the 300x300 image.
			string form = Run (Choose (Image ("a.png", 1200, 800), Image ("b.png", 300, 300), Image ("c.png", 100, 100)) + "show\n").ToString ();

			Assert.Contains ("lblP1 NSTextField {70, 10, 300, 20} \"a.png\"", form);
			Assert.Contains ("btnImg1 NSButton {0, 0, 60, 40} \"\" image 300x200", form);
			Assert.Contains ("btnImg2 NSButton {0, 0, 60, 40} \"\" image 150x150", form);
			Assert.Contains ("lblP3 NSTextField {70, 10, 300, 20} \"c.png\"", form);
			Assert.Contains ("btnChooseFile NSButton {140, 144, 120, 26} \"Choose File...\" disabled", form);
		}

		[Fact]
		public void RefusesAFileOver5MB ()
		{
			string big = Path.Combine (Path.GetTempPath (), "big.png");
			// 5 * 1024 * 1024 + 1 = 5,242,881 bytes of zeros, one byte over the limit.
			File.WriteAllBytes (big, new byte [5 * 1024 * 1024 + 1]);

			string form = Run (Choose (big) + "show\n").ToString ();

			Assert.Contains ("Alert: The file is larger than 5 MB and can't be attached. [Close] icon 176x176", form);
			// The first row stays hidden, so nothing was attached.
			Assert.Contains ("grpP1 NSBox {0, -40, 440, 40} hidden", form);
		}

		[Fact]
		public void RemovingAScreenshotMovesTheOthersUp ()
		{
			// Removing the first row with btnP1 moves b.png up into row 1 and hides row 2 again.
			string form = Run (Choose (Image ("a.png", 10, 10), Image ("b.png", 10, 10)) + "click btnP1\nshow\n").ToString ();

			Assert.Contains ("lblP1 NSTextField {70, 10, 300, 20} \"b.png\"", form);
			Assert.Contains ("grpP2 NSBox {0, 40, 440, 40} hidden", form);
		}

		[Fact]
		public void SubmitsTheTicketAndRemembersTheContactDetails ()
		{
			string tickets = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
			// Background, because the agent's Main loops forever and must not keep the test
			// process alive.
			new Thread (() => AgentService.Program.Main (new[] { Agent, tickets })) { IsBackground = true }.Start ();
			// Waits up to 10 s until a TCP connect to the agent's port succeeds, which means that
			// its listener has started.
			Assert.True (SpinWait.SpinUntil (() => { try { using (new TcpClient ("localhost", 18765)) return true; } catch (SocketException) { return false; } }, 10000));
			string attachment = Image ("a.png", 20, 10);
			string screenshot = Image ("screenshot.png", 30, 10);
			// Read before Run, because submitting deletes the screenshot file (checked below).
			byte[] screenshotBytes = File.ReadAllBytes (screenshot);

			StringWriter output = Run (Choose (attachment) + "set textSummary Printer broken\nset textDescription It jams\nset textName Ann Lee\nset textEmail ann@example.com\nset textPhoneNumber 555 0100\n"
				+ "select selectUrgency 2\nselect selectImpact 1\nclick btnSubmit\nshow\n", screenshot);

			// Sending finishes after Run has returned, so this waits up to 10 s for the
			// confirmation.
			Assert.True (SpinWait.SpinUntil (() => output.ToString ().Contains ("Alert: Your support request has been sent. [Close] icon 176x176"), 10000));
			// The trailing show command found no window, so the window was closed after the
			// submit.
			Assert.Contains ("No window is shown", output.ToString ());
			string ticket = Path.Combine (tickets, "1");
			// The first six lines are written by the agent from the form fields. The description
			// that follows begins with a contact and urgency block, followed by the typed text.
			Assert.Equal ("summary: Printer broken\nurgency: High\nimpact: My team\nname: Ann Lee\nemail: ann@example.com\nphone: 555 0100\n\n"
				+ "Name: Ann Lee\nE-mail: ann@example.com\nPhone number: 555 0100\nUrgency: High\nImpact: My team\n\nIt jams\n", File.ReadAllText (Path.Combine (ticket, "ticket.txt")));
			Assert.Equal (File.ReadAllBytes (attachment), File.ReadAllBytes (Path.Combine (ticket, "a.png")));
			Assert.Equal (screenshotBytes, File.ReadAllBytes (Path.Combine (ticket, "screenshot.png")));
			Assert.False (File.Exists (screenshot));
			Assert.True (File.Exists (attachment));

			// A fresh window from a new controller still shows the contact details, so they were
			// stored between runs.
			string next = Run ("show\n").ToString ();
			Assert.Contains ("textName NSTextField {0, 0, 440, 24} \"Ann Lee\"", next);
			Assert.Contains ("textEmail NSTextField {0, 0, 440, 24} \"ann@example.com\"", next);
			Assert.Contains ("textPhoneNumber NSTextField {0, 0, 440, 24} \"555 0100\"", next);
		}

		[Fact]
		public void NoConfirmationWhenTheAgentCannotBeReached ()
		{
			StringWriter output = Run ("set textSummary Printer broken\nset textDescription It jams\nset textName Ann Lee\nset textEmail ann@example.com\nclick btnSubmit\n", agent: "http://localhost:18766/");

			// Expects false: for 3 s no alert appears when nothing listens at the agent address.
			Assert.False (SpinWait.SpinUntil (() => output.ToString ().Contains ("Alert"), 3000));
		}

		[Fact]
		public void AnEmptyRequiredFieldTurnsRedAndNothingIsSent ()
		{
			string form = Run ("set textDescription It jams\nclick btnSubmit\nshow\n").ToString ();

			// The empty required summary gets a red background, and the filled description gets
			// white. With no alert and no closed window, nothing was sent.
			Assert.Contains ("textSummary NSTextField {0, 10, 440, 24} \"\" background FF0000", form);
			Assert.Contains ("textDescription NSTextField {0, 0, 440, 124} \"It jams\" background FFFFFF", form);
			Assert.DoesNotContain ("Alert", form);
			Assert.DoesNotContain ("No window is shown", form);
		}
	}
}
