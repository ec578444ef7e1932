// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): toast notifications, printed to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace VAIOCareToolkit.APIs.Notification
{
	public enum NotificationType
	{
		DataError
	}

	public enum ToastDuration
	{
		Long
	}

	public enum NotifyType
	{
		Areminder
	}

	public class NotificationItemState
	{
		public string ProblemId { get; set; }

		public string ProblemTitle { get; set; }

		public ActionTriggerType TriggerType { get; set; }
	}

	public interface INotification
	{
		void NotifyUserActionAsync(string text, string launchArgument, List<NotificationItemState> actions, Action<List<NotificationItemState>> callback, NotificationType notificationType, ToastDuration duration, NotifyType notifyType);
	}

	[Export(typeof(INotification))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class ToastNotification : INotification
	{
		private List<NotificationItemState> _lastActions;
		private Action<List<NotificationItemState>> _lastCallback;

		public string LastText { get; private set; }

		public void NotifyUserActionAsync(string text, string launchArgument, List<NotificationItemState> actions, Action<List<NotificationItemState>> callback, NotificationType notificationType, ToastDuration duration, NotifyType notifyType) {
			Console.WriteLine("Toast: " + text);
			LastText = text;
			_lastActions = actions;
			_lastCallback = callback;
		}

		public void Click() {
			if(_lastCallback != null) {
				_lastCallback(_lastActions);
			}
		}
	}
}
