/*
 * Deletes the file at the given path when one exists there.
 */
using System.IO;

namespace Solution.ServiceCore.Helpers
{
	public static class BaseFileHelper
	{
		public static void DeleteFile(string path) {
			if(File.Exists(path))
				File.Delete(path);
		}
	}
}
