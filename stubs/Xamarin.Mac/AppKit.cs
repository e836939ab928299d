// Stand-in for macOS AppKit as Xamarin.Mac shows it: there is no Mac here, so windows, views and
// controls only keep what the program sets, and draw nothing. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public enum NSTextAlignment
	{
		Center = 2
	}

	public enum NSImageAlignment
	{
		Center = 0
	}

	public enum NSImageScale
	{
		ProportionallyUpOrDown = 3
	}

	public enum NSImageCacheMode
	{
		Never = 3
	}

	public class NSColor : NSObject
	{
		string rgb;

		public static NSColor Red => FromRgb (255, 0, 0);
		public static NSColor Gray => FromRgb (128, 128, 128);
		public static NSColor White => FromRgb (255, 255, 255);

		public static NSColor FromRgb (int red, int green, int blue) => new NSColor { rgb = $"{red:X2}{green:X2}{blue:X2}" };

		public override string ToString () => rgb;
	}

	public static class NSStringAttributeKey
	{
		public static NSString ForegroundColor { get; } = new NSString ("NSColor");
		public static NSString ParagraphStyle { get; } = new NSString ("NSParagraphStyle");
	}

	public class NSMutableParagraphStyle : NSObject
	{
		public NSTextAlignment Alignment { get; set; }
	}

	public class NSImage : NSObject
	{
		public NSImage (NSData data)
		{
			using (var image = System.Drawing.Image.FromStream (new MemoryStream (data.Bytes))) {
				Size = new CGSize (image.Width, image.Height);
			}
		}

		public CGSize Size { get; }

		public NSImageCacheMode CacheMode { get; set; }
	}

	public class NSView : NSObject
	{
		CGRect frame;
		internal NSView Superview;
		internal List<NSView> Subviews = new List<NSView> ();

		public CGRect Frame {
			get { return frame; }
			set {
				// the xib's default autoresizing: subviews keep their distance from the top
				foreach (NSView view in Subviews) {
					view.SetFrameOrigin (new CGPoint (view.Frame.X, view.Frame.Y + value.Height - frame.Height));
				}
				frame = value;
			}
		}

		public bool Hidden { get; set; }

		public void SetFrameOrigin (CGPoint newOrigin)
		{
			Frame = new CGRect (newOrigin.X, newOrigin.Y, Frame.Width, Frame.Height);
		}

		public void SetFrameSize (CGSize newSize)
		{
			Frame = new CGRect (Frame.X, Frame.Y, newSize.Width, newSize.Height);
		}
	}

	public class NSBox : NSView
	{
	}

	public class NSControl : NSView
	{
		internal NSObject Target;
		internal string Action;

		public bool Enabled { get; set; } = true;

		public void PerformClick (NSObject sender)
		{
			// With no target nothing happens here, whereas AppKit sends the action up the
			// responder chain.
			if (Enabled && Target != null) {
				Target.GetType ().GetMethods (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.First (method => method.GetCustomAttribute<ActionAttribute> ()?.Selector == Action).Invoke (Target, new object[] { this });
			}
		}
	}

	public class NSTextField : NSControl
	{
		public string StringValue { get; set; } = "";

		/// <summary>
		/// The getter gives plain text only and the setter keeps only the text, so colour and
		/// alignment attributes are lost; real AppKit keeps them.
		/// </summary>
		public NSMutableAttributedString AttributedStringValue {
			get { return new NSMutableAttributedString (StringValue); }
			set { StringValue = value.Value; }
		}

		public NSColor BackgroundColor { get; set; }

		public void Display ()
		{
		}
	}

	public class NSButtonCell : NSObject
	{
		public NSColor BackgroundColor { get; set; }
		public bool Bordered { get; set; } = true;
	}

	public class NSButton : NSControl
	{
		public string Title { get; set; } = "";

		public NSMutableAttributedString AttributedTitle {
			get { return new NSMutableAttributedString (Title); }
			set { Title = value.Value; }
		}

		public NSImage Image { get; set; }

		public NSButtonCell Cell { get; } = new NSButtonCell ();
	}

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
		public NSImageAlignment ImageAlignment { get; set; }
		public NSImageScale ImageScaling { get; set; }
	}

	public class NSSegmentedControl : NSControl
	{
		internal string[] Labels;

		public nint SelectedSegment { get; set; } = -1;

		public void SetLabel (string label, nint segment)
		{
			Labels [segment] = label;
		}
	}

	public class NSWindow : NSObject
	{
		internal NSView ContentView = new NSView ();

		/// <summary>
		/// The handle is ignored here; in Xamarin.Mac this constructor wraps the native window it
		/// points to.
		/// </summary>
		public NSWindow (IntPtr handle)
		{
		}

		public NSWindow (NSCoder coder)
		{
		}

		public string Title { get; set; } = "";

		public CGRect Frame { get; private set; }

		public event EventHandler WillClose;

		/// <summary>
		/// The display argument is ignored here; in AppKit, true makes the window redraw its views
		/// at once.
		/// </summary>
		public void SetFrame (CGRect frameRect, bool display)
		{
			Frame = frameRect;
			ContentView.Frame = new CGRect (0, 0, frameRect.Width, frameRect.Height);
		}

		public void Close ()
		{
			WillClose?.Invoke (this, EventArgs.Empty);
			if (NSApplication.SharedApplication.Window == this) {
				NSApplication.SharedApplication.Window = null;
			}
		}
	}

	public class NSOpenPanel : NSObject
	{
		public static NSOpenPanel OpenPanel => new NSOpenPanel ();

		public bool CanChooseFiles { get; set; }
		public bool CanChooseDirectories { get; set; }
		public bool AllowsOtherFileTypes { get; set; }
		public bool AllowsMultipleSelection { get; set; }
		public string[] AllowedFileTypes { get; set; }
		public string Filename { get; private set; }

		// the chosen file's path is read from the next line of standard input; an empty line cancels
		public nint RunModal ()
		{
			while (true) {
				Console.WriteLine ("Choose a file (an empty line cancels):");
				Filename = Console.ReadLine ();
				if (String.IsNullOrEmpty (Filename)) {
					return 0;
				}
				// A null AllowedFileTypes throws here, whereas AppKit lets any file type be chosen
				// when it is nil.
				if (File.Exists (Filename) && AllowedFileTypes.Contains (Path.GetExtension (Filename).TrimStart ('.'))) {
					return 1;
				}
				Console.WriteLine (Filename + " can't be chosen");
			}
		}
	}

	public class NSAlert : NSObject
	{
		List<string> buttons = new List<string> ();

		public NSImage Icon { get; set; }
		public string MessageText { get; set; }

		public void AddButton (string title)
		{
			buttons.Add (title);
		}

		// prints the alert and answers with its first button
		public nint RunModal ()
		{
			Console.WriteLine ($"Alert: {MessageText} [{String.Join ("] [", buttons)}]" + (Icon == null ? "" : $" icon {Icon.Size.Width}x{Icon.Size.Height}"));
			return 1000;
		}
	}
}
