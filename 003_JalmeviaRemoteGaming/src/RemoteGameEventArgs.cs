using System;
using System.Collections.ObjectModel;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// What one message from the server changed. Each member is null when nothing of its kind changed.
	/// </summary>
	public sealed class RemoteGameChangedEventArgs
		: EventArgs
	{
		public ReadOnlyCollection<RemoteGameComponent> AddedComponents { get; internal set; }

		public ReadOnlyCollection<RemoteGameComponent> RemovedComponents { get; internal set; }

		public RemoteGameComponentChanges ComponentChanges { get; internal set; }
	}

	public sealed class RemoteGameExceptionEventArgs
		: EventArgs
	{
		public Exception Exception { get; internal set; }

		/// <summary>
		/// Set by a handler so that the exception is not thrown again on the client's thread.
		/// </summary>
		public Boolean WasHandled { get; set; }
	}
}
