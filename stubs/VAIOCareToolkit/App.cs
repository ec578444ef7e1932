// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): host process, MEF container and in-process messaging.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using VAIOCareToolkit.WcfHelper;

namespace VAIOCareToolkit.App
{
	public enum VCHostProcess
	{
		VCAgentService,
		VCAppHost,
		ExecutionProcess
	}

	public static class AppCore
	{
		public static VCHostProcess HostProcess { get; set; }

		public static ApplicationService ApplicationService { get; set; }

		public static WcfHostRegistry WcfHosts { get; } = new WcfHostRegistry();
	}

	public class ApplicationService
	{
		private readonly CompositionContainer _container;

		public ApplicationService(ComposablePartCatalog catalog) {
			_container = new CompositionContainer(catalog);
		}

		public T GetInstanceOf<T>() {
			return _container.GetExportedValue<T>();
		}

		public IEnumerable<T> GetInstancesOf<T>() {
			return _container.GetExportedValues<T>();
		}
	}

	public static class CrossModuleCommunication<T>
	{
		private static readonly object Sync = new object();
		private static readonly List<Action<T>> Handlers = new List<Action<T>>();
		private static readonly Dictionary<string, Func<T, object>> QueryHandlers = new Dictionary<string, Func<T, object>>();

		public static void Publish(T message) {
			List<Action<T>> handlers;
			lock(Sync) {
				handlers = new List<Action<T>>(Handlers);
			}
			foreach(var handler in handlers) {
				handler(message);
			}
		}

		public static void Subscribe(Action<T> handler) {
			lock(Sync) {
				Handlers.Add(handler);
			}
		}

		public static void SubscribeForQuery(string target, Func<T, object> handler) {
			lock(Sync) {
				QueryHandlers[target] = handler;
			}
		}

		public static object Query(string target, T query) {
			Func<T, object> handler;
			lock(Sync) {
				QueryHandlers.TryGetValue(target, out handler);
			}
			return handler == null ? null : handler(query);
		}
	}
}
