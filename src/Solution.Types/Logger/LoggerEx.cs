/*
 * Writes log lines to the console through one shared instance, each starting with the local time
 * to the millisecond and a level word. The overloads that take a LoggingFilter write exactly what
 * the ones without it write.
 */
using System;

namespace Solution.Types.Logger
{
	public class LoggerEx
	{
		public enum LoggingFilter { Detailed, TriageInitializing, InferenceEngine }

		private static readonly LoggerEx _instance = new LoggerEx();
		private static readonly object WriteLock = new object();

		public static LoggerEx Instance {
			get { return _instance; }
		}

		#region Public Methods
		public void Trace(string format, params object[] args) {
			Write("TRACE", format, args, null);
		}

		public void Trace(string format, LoggingFilter filter, params object[] args) {
			Write("TRACE", format, args, null);
		}

		public void Debug(string format, params object[] args) {
			Write("DEBUG", format, args, null);
		}

		public void Debug(string format, LoggingFilter filter, params object[] args) {
			Write("DEBUG", format, args, null);
		}

		public void Info(string format, params object[] args) {
			Write("INFO", format, args, null);
		}

		public void Info(string format, LoggingFilter filter, params object[] args) {
			Write("INFO", format, args, null);
		}

		public void Error(string message) {
			Write("ERROR", message, null, null);
		}

		public void ErrorException(string message, Exception exception) {
			Write("ERROR", message, null, exception);
		}

		public void ErrorException(string message, Exception exception, LoggingFilter filter) {
			Write("ERROR", message, null, exception);
		}
		#endregion

		private static void Write(string level, string format, object[] args, Exception exception) {
			// The text is formatted only when arguments are given, so a message with braces and no
			// arguments is written unchanged.
			string text = args != null && args.Length > 0 ? string.Format(format, args) : format;
			// The lock keeps lines written through this class from interleaving across threads.
			lock(WriteLock) {
				// A line reads like "14:03:07.125 INFO text", with the exception text appended
				// after a space when one is given.
				Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, exception == null ? string.Empty : " " + exception);
			}
		}
	}
}
