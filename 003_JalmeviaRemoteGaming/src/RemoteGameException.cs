/*
 * An exception carrying only a message, thrown for instance when a room is started twice.
 */
using System;

namespace Jalmevia.RemoteGaming
{
	public class RemoteGameException
		: Exception
	{
		public RemoteGameException(String message)
			: base(message)
		{
		}
	}
}
