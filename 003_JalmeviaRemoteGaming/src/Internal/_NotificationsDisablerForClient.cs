using System;

namespace Jalmevia.RemoteGaming.Internal
{
	/// <summary>
	/// Holds a client's changes and requests back until Dispose, then sends them together. Nesting works
	/// as in _NotificationsDisablerForServer.
	/// </summary>
	internal struct _NotificationsDisablerForClient : IDisposable
	{
		private RemoteGameClient _client;
		private bool _oldIsActive;

		public _NotificationsDisablerForClient(RemoteGameClient client)
		{
			_client = client;
			lock (client._ClientLock)
			{
				_oldIsActive = client._notificationsEnabled;
				client._notificationsEnabled = false;
			}
		}

		public void Dispose()
		{
			var myClient = _client;
			if (myClient == null) return;

			_client = null;
			if (_oldIsActive)
			{
				lock (myClient._ClientLock)
					myClient._notificationsEnabled = true;
				myClient._GenerateNotificationIfNeeded();
			}
		}
	}
}
