using System.IO;

namespace Solution.ServiceCore.Helpers
{
	public static class UserContextFileHelper
	{
		public static string UserContextFile {
			get { return Path.Combine(ConfigHelper.KnowledgeStoreFolder, "UserContext.ttl"); }
		}

		// The user context's Turtle text; empty when the file is missing.
		public static string ReadContext() {
			string path = UserContextFile;
			return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
		}

		public static void WriteContext(string ttl) {
			File.WriteAllText(UserContextFile, ttl);
		}
	}
}
