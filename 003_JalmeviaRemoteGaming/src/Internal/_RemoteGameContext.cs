using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Jalmevia.Extensions;

namespace Jalmevia.RemoteGaming.Internal
{
	/// <summary>
	/// The StreamingContext state of a reading serializer: the components a received id stands for.
	/// </summary>
	internal sealed class _RemoteGameContext
	{
		internal Object _lock;
		internal Dictionary<Int64, RemoteGameComponent> _components;
		internal Int64 _ownerId;
	}

	/// <summary>
	/// What a component is written as; read back, it becomes the reader's component of the same id.
	/// Where there is none the read fails: BinaryFormatter takes no null from GetRealObject.
	/// </summary>
	[Serializable]
	internal sealed class _ComponentReference
		: ISerializable, IObjectReference
	{
		readonly Int64 _id;

		_ComponentReference(SerializationInfo info, StreamingContext context)
		{
			this._id = info.GetInt64("id");
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", this._id);
		}

		public Object GetRealObject(StreamingContext context)
		{
			_RemoteGameContext remoteGameContext = context.Context as _RemoteGameContext;
			if (remoteGameContext == null || remoteGameContext._components == null)
				return null;

			lock (remoteGameContext._lock)
				return remoteGameContext._components.GetValueOrDefault(this._id);
		}
	}
}
