/*
 * Deletes a file while ignoring IOException, such as a file in use; other errors, such as missing
 * permission, still propagate.
 */
using System.IO;

namespace AlveNix.Cag.Core.Util
{
	public static class FileUtil
	{
		public static void SafeDelete (string path)
		{
			try {
				File.Delete (path);
			} catch (IOException) {
			}
		}
	}
}
