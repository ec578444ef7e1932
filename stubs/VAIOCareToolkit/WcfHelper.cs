// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): the registry of service hosts.
using System;
using System.Collections.Generic;

namespace VAIOCareToolkit.WcfHelper
{
	public class WcfHostRegistry
	{
		public IDictionary<string, object> Hosts { get; } = new Dictionary<string, object>();

		public void RegisterHost(string name, object host) {
			lock(Hosts) {
				Hosts[name] = host;
			}
			Console.WriteLine("Registered WCF host " + name);
		}
	}
}
