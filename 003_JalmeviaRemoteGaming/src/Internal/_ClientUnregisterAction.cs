using System;
using System.Collections;

namespace Jalmevia.RemoteGaming.Internal
{
	/// <summary>
	/// Removes a registered action, of a client or of a room, once disposed.
	/// </summary>
	internal sealed class _ClientUnregisterAction : IDisposable
	{
		IDictionary _actions;
		readonly Type _type;

		public _ClientUnregisterAction(RemoteGameClient client, Type type)
			: this(client._registeredActions, type)
		{
		}

		internal _ClientUnregisterAction(IDictionary actions, Type type)
		{
			this._actions = actions;
			this._type = type;
		}

		public void Dispose()
		{
			IDictionary actions = this._actions;
			if (actions == null)
				return;

			this._actions = null;
			lock (actions)
				actions.Remove(this._type);
		}
	}
}
