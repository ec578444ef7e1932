/*
 * Wraps a FileSystemWatcher on one folder and filter, sending Changed and Created events to the
 * subclass's FileChanged and logging watcher errors. Events stay off until Start, Stop turns them
 * off again, and Shutdown stops and then disposes. Dispose detaches the handlers and nulls the
 * watcher, so Start and Stop must not be called after it.
 */
using System;
using System.IO;
using Solution.Types.Logger;

namespace Solution.InferenceEngineBL.Watchers
{
	public abstract class BaseFileWatcher : BaseWatcher, IDisposable
	{
		private bool _isDisposing;
		protected FileSystemWatcher Watcher;
		protected abstract void FileChanged(object sender, FileSystemEventArgs e);

		protected BaseFileWatcher(string path, string filter) {
			Watcher = new FileSystemWatcher(path, filter) {EnableRaisingEvents = false};
			// Both Changed and Created go to FileChanged, so one new file can raise it more than
			// once.
			Watcher.Changed += FileChanged;
			Watcher.Created += FileChanged;
			Watcher.Error += FileWatcherError;
		}

		public virtual void Dispose() {
			// A second call, such as Dispose after Shutdown, returns at once instead of touching
			// the nulled watcher.
			if(_isDisposing)
				return;
			Logger.Trace(">> Disposing BaseFileWatcher");
			_isDisposing = true;
			Watcher.EnableRaisingEvents = false;
			Watcher.Changed -= FileChanged;
			Watcher.Created -= FileChanged;
			Watcher.Error -= FileWatcherError;
			Watcher.Dispose();
			Watcher = null;
			Logger.Trace("<< BaseFileWatcher Disposed");
		}
		
		protected virtual void FileWatcherError(object sender, ErrorEventArgs e) {
			Logger.ErrorException("File Watcher Failed!!", e.GetException(), LoggerEx.LoggingFilter.Detailed);
		}

		public virtual void Stop() {
			Logger.Trace(">< SymptomsWatcher.Stop()");
			Watcher.EnableRaisingEvents = false;
		}

		public virtual void Start() {
			Logger.Trace(">< SymptomsWatcher.Start()");
			Watcher.EnableRaisingEvents = true;
		}

		public virtual void Shutdown() {
			Logger.Trace(">> SymptomsWatcher.Shutdown()");
			Stop();
			Dispose();
			Logger.Trace("<< SymptomsWatcher.Shutdown()");
		}

	}
}
