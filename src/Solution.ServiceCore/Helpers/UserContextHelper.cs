using System.Globalization;
using System.IO;

namespace Solution.ServiceCore.Helpers
{
	public static class UserContextHelper
	{
		// The current UI language: the two-letter name, but the whole name for zh.
		public static string Language {
			get {
				CultureInfo culture = CultureInfo.CurrentUICulture;
				string language = culture.Name.StartsWith("zh") ? culture.Name : culture.TwoLetterISOLanguageName;
				return language.ToLowerInvariant();
			}
		}

		// The sc:UserComponent entry with the current country and language.
		public static string UserContext {
			get {
				var tb = new TurtleBuilder();
				tb.BeginEntry(TurtleEntry.Component, "UserComponent");
				tb.AddComponent(TurtleComponent.Country, RegionInfo.CurrentRegion.TwoLetterISORegionName, false);
				tb.AddComponent(TurtleComponent.Language, Language, false);
				tb.EndEntry();
				return tb.ToString();
			}
		}

		public static void InitializeFile() {
			if(!File.Exists(UserContextFileHelper.UserContextFile))
				UserContextFileHelper.WriteContext(UserContext);
		}
	}
}
