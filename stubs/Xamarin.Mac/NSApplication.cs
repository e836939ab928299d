// Stand-in for macOS AppKit as Xamarin.Mac shows it: nib loading and the event loop. There is no Mac
// here: a window is loaded from its xib, and the event loop takes typed commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		internal NSWindow Window;

		public static NSApplication SharedApplication { get; } = new NSApplication ();

		/// <summary>
		/// Does nothing in this stub, whereas Xamarin.Mac's Init sets up the native runtime and has
		/// to run before other AppKit calls.
		/// </summary>
		public static void Init ()
		{
		}

		// one command a line for the window shown last and not closed, until the input ends:
		// set NAME TEXT, select NAME N, click NAME, show
		public void Run ()
		{
			string line;
			while ((line = Console.ReadLine ()) != null) {
				try {
					Perform (line.Split (new[] { ' ' }, 3));
				} catch (Exception e) {
					Console.WriteLine (e.GetBaseException ().Message);
				}
			}
		}

		void Perform (string[] words)
		{
			if (Window == null) {
				throw new InvalidOperationException ("No window is shown");
			}
			var outlets = Window.GetType ().GetProperties (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where (property => property.GetCustomAttribute<OutletAttribute> () != null);
			if (words [0] == "show") {
				Console.WriteLine ($"{Window.Title} {Window.Frame}");
				foreach (PropertyInfo outlet in outlets) {
					Console.WriteLine (outlet.Name + " " + Describe ((NSView) outlet.GetValue (Window)));
				}
				return;
			}
			NSView Outlet () => (NSView) outlets.FirstOrDefault (property => property.Name == words [1])?.GetValue (Window) ?? throw new ArgumentException ("No outlet " + words [1]);
			switch (words [0]) {
			case "set":
				((NSTextField) Outlet ()).StringValue = words.Length > 2 ? words [2] : "";
				break;
			case "select":
				((NSSegmentedControl) Outlet ()).SelectedSegment = int.Parse (words [2]);
				break;
			case "click":
				NSView view = Outlet ();
				for (NSView shown = view; shown != null; shown = shown.Superview) {
					if (shown.Hidden) {
						throw new InvalidOperationException (words [1] + " is hidden");
					}
				}
				((NSControl) view).PerformClick (view);
				break;
			default:
				throw new ArgumentException ("Unknown command " + words [0]);
			}
		}

		static string Describe (NSView view)
		{
			if (view == null) {
				return "not connected";
			}
			string text = view switch {
				NSTextField field => $" \"{field.StringValue}\"" + (field.BackgroundColor == null ? "" : " background " + field.BackgroundColor),
				NSButton button => $" \"{button.Title}\"" + (button.Enabled ? "" : " disabled") + (button.Cell.BackgroundColor == null ? "" : " background " + button.Cell.BackgroundColor) + Describe (button.Image),
				NSImageView imageView => Describe (imageView.Image),
				NSSegmentedControl control => " " + String.Join (" | ", control.Labels.Select ((label, segment) => segment == control.SelectedSegment ? $"[{label}]" : label)),
				_ => ""
			};
			return $"{view.GetType ().Name} {view.Frame}{(view.Hidden ? " hidden" : "")}{text}";
		}

		static string Describe (NSImage image) => image == null ? "" : $" image {image.Size.Width}x{image.Size.Height}";
	}

	public class NSWindowController : NSObject
	{
		// loads NAME.xib from the program's folder: the window through the class registered under its
		// customClass, each view with its frame, the outlets and the actions; then AwakeFromNib
		public NSWindowController (string windowNibName)
		{
			// The stub loads the whole xib here in the constructor, while AppKit's window
			// controller loads its nib only when its Window is first asked for.
			var document = XDocument.Load (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, windowNibName + ".xib"));
			XElement window = document.Descendants ("window").First ();
			Type type = AppDomain.CurrentDomain.GetAssemblies ()
				.Where (assembly => assembly.GetReferencedAssemblies ().Any (name => name.Name == "Xamarin.Mac"))
				.SelectMany (assembly => assembly.GetTypes ())
				.First (registered => registered.GetCustomAttribute<RegisterAttribute> ()?.Name == (string) window.Attribute ("customClass"));
			Window = (NSWindow) type.GetConstructors ().First (constructor => constructor.GetCustomAttribute<ExportAttribute> ()?.Selector == "initWithCoder:").Invoke (new object[] { new NSCoder () });
			Window.SetFrame (Frame (window.Element ("rect")), false);

			var objects = new Dictionary<string, NSObject> { { (string) window.Attribute ("id"), Window } };
			Load (window.Element ("view"), Window.ContentView, objects);
			foreach (XElement connection in document.Descendants ("connections").Elements ()) {
				NSObject owner = objects [(string) connection.Parent.Parent.Attribute ("id")];
				if (connection.Name == "outlet") {
					owner.GetType ().GetProperty ((string) connection.Attribute ("property"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
						.SetValue (owner, objects [(string) connection.Attribute ("destination")]);
				} else {
					((NSControl) owner).Target = objects [(string) connection.Attribute ("target")];
					((NSControl) owner).Action = (string) connection.Attribute ("selector");
				}
			}
			Window.AwakeFromNib ();
		}

		public NSWindow Window { get; }

		public void ShowWindow (NSObject sender)
		{
			// Only records the window as the one that Run sends commands to; nothing is displayed
			// or brought to the front, unlike AppKit's showWindow.
			NSApplication.SharedApplication.Window = Window;
		}

		static void Load (XElement element, NSView superview, Dictionary<string, NSObject> objects)
		{
			foreach (XElement child in element.Elements ("subviews").Elements ()) {
				string name = child.Name.LocalName;
				var view = (NSView) Activator.CreateInstance (typeof (NSView).Assembly.GetType ("AppKit.NS" + Char.ToUpper (name [0]) + name.Substring (1)));
				view.Frame = Frame (child.Element ("rect"));
				view.Superview = superview;
				superview.Subviews.Add (view);
				if (view is NSSegmentedControl control) {
					control.Labels = new string [(int) child.Attribute ("segmentCount")];
				}
				objects [(string) child.Attribute ("id")] = view;
				Load (child, view, objects);
			}
		}

		static CGRect Frame (XElement rect) => new CGRect ((double) rect.Attribute ("x"), (double) rect.Attribute ("y"), (double) rect.Attribute ("width"), (double) rect.Attribute ("height"));
	}
}
