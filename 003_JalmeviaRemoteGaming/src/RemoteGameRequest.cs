using System;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// A command sent from a client to its room, or from the server to a client. Subclasses must be
	/// [Serializable].
	/// </summary>
	[Serializable]
	public abstract class RemoteGameRequest
	{
		// 0 when no result is wanted.
		internal Int64 _expectedResultId;
	}
}
