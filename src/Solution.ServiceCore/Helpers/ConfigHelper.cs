/*
 * Resolves data subfolders under a root read from the SOLUTION_DATA_FOLDER environment variable.
 * When it is unset or empty, a Solution folder under the common application data folder is used.
 * Every property read creates the folder when needed and returns its full path.
 */
using System;
using System.IO;

namespace Solution.ServiceCore.Helpers
{
	public static class ConfigHelper
	{
		public const string DataFolderVariable = "SOLUTION_DATA_FOLDER";

		public static string InferencesFolder {
			get { return GetFolder("Inferences"); }
		}

		public static string KnowledgeStoreFolder {
			get { return GetFolder("KnowledgeStore"); }
		}

		public static string SymptomsFolder {
			get { return GetFolder("Symptoms"); }
		}

		// The folder under the data root, created when missing: the watchers need it before they start.
		private static string GetFolder(string name) {
			string root = Environment.GetEnvironmentVariable(DataFolderVariable);
			if(string.IsNullOrEmpty(root))
				root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solution");
			// CreateDirectory also succeeds on an existing folder.
			return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
		}
	}
}
