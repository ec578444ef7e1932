/*
 * Gives every watcher the shared logger instance and its own TaskFactory for background work.
 */
using System.Threading.Tasks;
using Solution.Types.Logger;

namespace Solution.InferenceEngineBL.Watchers
{
	public abstract class BaseWatcher
	{
		protected readonly LoggerEx Logger = LoggerEx.Instance;
		protected TaskFactory TaskFactory;

		protected BaseWatcher() {
			TaskFactory = new TaskFactory();
		}

	}
}
