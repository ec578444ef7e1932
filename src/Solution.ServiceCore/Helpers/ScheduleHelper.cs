/*
 * Turns a count and an IntervalUnit into a TimeSpan.
 */
using System;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.ServiceCore.Helpers
{
	public static class ScheduleHelper
	{
		public static TimeSpan CalculateTimespanDuration(int interval, IntervalUnit unit) {
			switch(unit) {
				case IntervalUnit.Minute:
					return TimeSpan.FromMinutes(interval);
				case IntervalUnit.Hour:
					return TimeSpan.FromHours(interval);
				case IntervalUnit.Day:
					return TimeSpan.FromDays(interval);
				case IntervalUnit.Week:
					// A week counts as 7 days.
					return TimeSpan.FromDays(7 * interval);
				default:
					// Month, and any other value, counts as 30 days, so 2 gives 60 days.
					return TimeSpan.FromDays(30 * interval);
			}
		}
	}
}
