// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): messages passed between plug-ins.
namespace VAIOCareToolkit.PubSub
{
	public class CrossPluginCommandXME
	{
		public string Command { get; set; }

		public object Data { get; set; }

		public string Parameter { get; set; }

		public string EventTarget { get; set; }
	}

	public class PluginLoadXME
	{
		public bool LoadEvent { get; set; }

		public bool InitializedEvent { get; set; }
	}
}
