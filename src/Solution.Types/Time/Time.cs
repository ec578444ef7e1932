/*
 * Supplies the current time and converts between DateTime values and UTC timestamp strings.
 */
using System;
using System.Globalization;

namespace Solution.Types.Time
{
	public static class TestableTime
	{
		public static DateTime Now {
			get { return DateTime.Now; }
		}

		public static DateTime UtcNow {
			get { return DateTime.UtcNow; }
		}
	}

	public static class TimeStamp
	{
		// The value's clock digits as they are, marked UTC: callers pass UTC values.
		public static string GetTimeStampStr(DateTime value) {
			return value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		}
	}

	public static class TerraDateTime
	{
		public static DateTime ToLocalTime(string timeStamp) {
			if(string.IsNullOrEmpty(timeStamp))
				return DateTime.MinValue;
			// Null or empty input gives DateTime.MinValue. A string without an offset is taken as
			// UTC and then shown in local time, and a string that cannot be parsed throws
			// FormatException.
			return DateTime.Parse(timeStamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToLocalTime();
		}
	}
}
