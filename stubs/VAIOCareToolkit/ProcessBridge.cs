// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): messages meant for another host process.
using VAIOCareToolkit.App;

namespace VAIOCareToolkit.PubSub.ProcessBridge
{
	public class CrossProcessCommandXME
	{
		public string Command { get; set; }

		public object Data { get; set; }

		public string Parameter { get; set; }

		public VCHostProcess TargetProcess { get; set; }
	}
}
