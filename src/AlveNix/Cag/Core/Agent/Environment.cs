/*
 * Locates the Brand folder under the application's base directory, from which UIBrandManager loads
 * the brand.
 */
using System;
using System.IO;

namespace AlveNix.Cag.Core.Agent
{
	public static class Environment
	{
		public static string GetBrandDir ()
		{
			return Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Brand");
		}
	}
}
