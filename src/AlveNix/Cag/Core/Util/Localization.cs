/*
 * Looks texts up by key in Strings/en.strings under the base directory; LocStr falls back to the
 * caller's default when the key is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlveNix.Cag.Core.Util
{
	public static class Localization
	{
		// the English texts, KEY=TEXT a line, read once
		static Dictionary<string, string> strings = File.ReadAllLines (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Strings", "en.strings"))
			.Select (line => line.Split (new[] { '=' }, 2)).ToDictionary (pair => pair [0], pair => pair [1]);

		public static string LocStr (string key, string defaultValue)
		{
			return strings.TryGetValue (key, out string value) ? value : defaultValue;
		}
	}
}
