using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

using Jalmevia.Extensions;

using Jalmevia.RemoteGaming.Internal;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// An object of a room whose abstract properties are kept in step between the server and the
	/// clients that see it. A generated subclass (see _AssemblyGenerator) implements each abstract
	/// property over _values, by the property's index.
	/// </summary>
	/// <remarks>
	/// Inside a request a component travels as its id only (see _ComponentReference).
	/// </remarks>
	public abstract class RemoteGameComponent
		: IDisposable, ISerializable
	{
		internal readonly Dictionary<Int32, Object> _values = new Dictionary<Int32, Object>();
		internal readonly ReaderWriterLockSlim _componentLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		internal Object _roomLock;
		internal Int64 _id;
		internal Boolean _wasDisposed;

		// Client side: the client and the values set here but not sent yet.
		internal RemoteGameClient _client;
		readonly Dictionary<Int32, Object> _changes = new Dictionary<Int32, Object>();

		// Server side.
		internal RemoteGameRoom _room;
		internal Type _commonType;
		internal RemoteGameParticipant _owner;
		internal Int64 _ownerId;
		internal Boolean _visibleToAll;

		public Boolean WasDisposed { get { return this._wasDisposed; } }

		/// <summary>
		/// On the server: the room of this component.
		/// </summary>
		public RemoteGameRoom Room { get { return this._room; } }

		/// <summary>
		/// On the server: the participant that created this component, or null for the room's own.
		/// </summary>
		public RemoteGameParticipant Owner { get { return this._owner; } }

		/// <summary>
		/// On the server: the owner has left the room where it created this component, or has disconnected.
		/// </summary>
		public Boolean IsOwnerDisconnected { get { return this._owner != null && this._owner._id != this._ownerId; } }

		/// <summary>
		/// On the client: called once the component and its first values arrived.
		/// </summary>
		protected internal virtual void OnInitialize()
		{
		}

		protected T _GetValue<T>(Int32 index)
		{
			this._componentLock.EnterReadLock();
			try
			{
				Object value;
				return this._values.TryGetValue(index, out value) ? (T)value : default(T);
			}
			finally
			{
				this._componentLock.ExitReadLock();
			}
		}

		protected void _SetValue<T>(Int32 index, T value)
		{
			Object newValue = value;
			lock (this._roomLock)
			{
				this._componentLock.EnterWriteLock();
				try
				{
					if (Equals(this._values.GetValueOrDefault(index), newValue))
						return;

					if (newValue == null)
						this._values.Remove(index);
					else
						this._values[index] = newValue;
				}
				finally
				{
					this._componentLock.ExitWriteLock();
				}

				if (this._client != null)
				{
					this._changes[index] = newValue;
					this._client._GenerateNotificationIfNeeded();
				}
				else if (this._room != null)
					this._room._Changed(this, index, null);
			}
		}

		/// <summary>
		/// The client's changes not sent yet, or null; the caller holds the client's lock.
		/// </summary>
		internal KeyValuePair<Int32, Object>[] _GetChanges()
		{
			if (this._changes.Count == 0)
				return null;

			KeyValuePair<Int32, Object>[] changes = this._changes.ToArray();
			this._changes.Clear();
			return changes;
		}

		/// <summary>
		/// Applies received values. On the server (propertyChanges null) every participant but the
		/// source is told of them.
		/// </summary>
		internal void _ApplyVolatileValues(KeyValuePair<Int32, Object>[] values, RemoteGamePropertyChanges propertyChanges, RemoteGameParticipant source = null)
		{
			foreach (KeyValuePair<Int32, Object> value in values)
			{
				Object oldValue;
				this._componentLock.EnterWriteLock();
				try
				{
					oldValue = this._values.GetValueOrDefault(value.Key);
					if (value.Value == null)
						this._values.Remove(value.Key);
					else
						this._values[value.Key] = value.Value;
				}
				finally
				{
					this._componentLock.ExitWriteLock();
				}

				if (propertyChanges != null)
					propertyChanges._Set(RemoteGameProperty._properties[value.Key], new RemoteGamePropertyChange(oldValue, value.Value));
				if (this._room != null)
					this._room._Changed(this, value.Key, source);
			}
		}

		internal Boolean _IsVisibleTo(RemoteGameParticipant participant)
		{
			return this._visibleToAll || (this._owner == participant && !this.IsOwnerDisconnected);
		}

		/// <summary>
		/// On the server, removes the component from its room.
		/// </summary>
		public void Dispose()
		{
			this._componentLock.EnterWriteLock();
			try
			{
				if (this._wasDisposed)
					return;

				this._wasDisposed = true;
			}
			finally
			{
				this._componentLock.ExitWriteLock();
			}

			this.Dispose(true);
		}

		protected virtual void Dispose(Boolean disposing)
		{
			if (disposing && this._room != null)
				this._room._Remove(this);
		}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.SetType(typeof(_ComponentReference));
			info.AddValue("id", this._id);
		}
	}
}
