// Stand-in for parts of the product's ServiceCore: the WCF search service host (WCF service hosting is not served for this runtime) and the metrics upload (there is nothing to upload here).
using System;

namespace Solution.ServiceCore.Wcf
{
	public class SearchHost
	{
		public void Open() {
			Console.WriteLine("Search host opened");
		}
	}
}

namespace Solution.ServiceCore.LogEntries
{
	public class TerraIMetricEntry
	{
		public static void WaitTillMetricsComplete() {
			Console.WriteLine("Metrics complete");
		}
	}
}
