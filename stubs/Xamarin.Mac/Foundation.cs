// Stand-in for macOS AppKit (its Foundation part) as Xamarin.Mac shows it: there is no Mac here,
// so these classes only keep what the program hands them. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Foundation
{
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector = null)
		{
			Selector = selector;
		}

		public string Selector { get; }
	}

	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute (string selector) : base (selector)
		{
		}
	}

	public class OutletAttribute : ExportAttribute
	{
	}

	public class NSObject : IDisposable
	{
		public virtual void AwakeFromNib ()
		{
		}

		/// <summary>
		/// Runs the action at once on the calling thread; Xamarin.Mac instead hands it to the main
		/// thread and waits.
		/// </summary>
		public void InvokeOnMainThread (Action action)
		{
			action ();
		}

		public void Dispose ()
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSAutoreleasePool : NSObject
	{
	}

	public class NSString : NSObject
	{
		string value;

		public NSString (string value)
		{
			this.value = value;
		}

		public override string ToString () => value;
	}

	public class NSData : NSObject
	{
		internal byte[] Bytes;

		public static NSData FromArray (byte[] bytes) => new NSData { Bytes = bytes };
	}

	public struct NSRange
	{
		/// <summary>
		/// The location and length are dropped here, unlike the real NSRange, which keeps them as
		/// Location and Length.
		/// </summary>
		public NSRange (nint location, nint length)
		{
		}
	}

	public class NSMutableDictionary : NSObject
	{
		public void Add (NSObject key, NSObject value)
		{
		}
	}

	public class NSMutableAttributedString : NSObject
	{
		public NSMutableAttributedString (string str)
		{
			Value = str;
		}

		public string Value { get; }

		public nint Length => Value.Length;

		public void AddAttributes (NSMutableDictionary attributes, NSRange range)
		{
		}

		public void AddAttribute (NSString attributeName, NSObject value, NSRange range)
		{
		}
	}

	public class NSUserDefaults : NSObject
	{
		// kept for this program in the user's application-data folder, so that they last from one run to the next
		static string path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), AppDomain.CurrentDomain.FriendlyName + ".defaults");

		Dictionary<string, string> values = File.Exists (path) ? File.ReadAllLines (path).Select (line => line.Split (new[] { '=' }, 2)).ToDictionary (pair => pair [0], pair => pair [1]) : new Dictionary<string, string> ();

		public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults ();

		public void SetString (string value, string defaultName)
		{
			values [defaultName] = value;
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			File.WriteAllLines (path, values.Select (pair => pair.Key + "=" + pair.Value));
		}

		public NSObject this [string key] => values.TryGetValue (key, out string value) ? new NSString (value) : null;
	}
}
