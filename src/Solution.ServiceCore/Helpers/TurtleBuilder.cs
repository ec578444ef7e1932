/*
 * Builds Turtle text entry by entry in a StringBuilder. BeginEntry or BeginAlertedProblemEntry
 * opens a subject with its type, each AddComponent call appends " ;" and a predicate-object pair
 * on a new line, and EndEntry closes the subject with " .". Pieces are appended as they are, so
 * calls must keep that order. ToString puts the sc: prefix line before all entries, and FromFile
 * starts from a file's text so that new entries follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Solution.Types.Time;

namespace Solution.ServiceCore.Helpers
{
	// A member Xyz is the class sc:Xyz.
	public enum TurtleEntry { Instance, Component, Schedule }

	// A member Xyz is the property sc:xyz.
	public enum TurtleComponent { Found, TimeStamp, Exception, HasDiagnostic, Computes, NextAlert, NextRun, Country, Language }

	public class TurtleBuilder
	{
		public const string Namespace = "urn:solution:sc#";
		public const string PrefixLine = "@prefix sc: <" + Namespace + "> .";

		private readonly StringBuilder _entries = new StringBuilder();

		public static TurtleBuilder FromFile(string path) {
			var tb = new TurtleBuilder();
			tb._entries.AppendLine(File.ReadAllText(path));
			return tb;
		}

		public void BeginEntry(TurtleEntry entry, string name) {
			_entries.AppendFormat("sc:{0} a sc:{1}", name, entry);
		}

		public void BeginAlertedProblemEntry(string id) {
			// The id is written as given, so the caller supplies its prefix.
			_entries.AppendFormat("{0} a sc:AlertedProblem", id);
		}

		// A resource as given (sc:Name), else a quoted literal.
		public void AddComponent(TurtleComponent component, string value, bool isResource = true) {
			string name = component.ToString();
			// Country becomes "sc:country" and NextAlert becomes "sc:nextAlert".
			_entries.AppendFormat(" ;{0}\tsc:{1}{2} {3}", Environment.NewLine, char.ToLowerInvariant(name[0]), name.Substring(1), isResource ? value : Quote(value));
		}

		public void AddTimeStamp(DateTime value) {
			AddTimeComponent(TurtleComponent.TimeStamp, value);
		}

		public void AddTimeComponent(TurtleComponent component, DateTime value) {
			// Times are always written as quoted literals in TimeStamp's format.
			AddComponent(component, TimeStamp.GetTimeStampStr(value), false);
		}

		public void AddExceptions(List<string> exceptions) {
			foreach(string exception in exceptions)
				AddComponent(TurtleComponent.Exception, exception, false);
		}

		public void EndEntry() {
			_entries.AppendLine(" .");
		}

		public override string ToString() {
			return PrefixLine + Environment.NewLine + _entries;
		}

		private static string Quote(string value) {
			// Backslashes are escaped first, so the ones added for quotes are not doubled: a"b
			// becomes "a\"b".
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
		}
	}
}
