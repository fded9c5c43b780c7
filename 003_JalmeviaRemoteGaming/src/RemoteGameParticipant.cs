using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

using Jalmevia.Extensions;
using Jalmevia.Remoting;
using Jalmevia.Remoting.Udp;
using Jalmevia.Serialization;
using Jalmevia.Threading;

using Jalmevia.RemoteGaming.Internal;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// The server's side of one connected client. It is in one room at a time and sees the room's
	/// components that are visible to all, and its own.
	/// </summary>
	public class RemoteGameParticipant
	{
		static Int64 _lastId;

		internal Int64 _id;
		internal Boolean _areNotificationsEnabled = true;
		RemoteGameRoom _room;

		readonly Object _writeLock = new Object();
		Stream _stream;
		BinarySerializer _serializer;
		Int64 _sentId;
		Int64 _changesVersion;
		Int64 _lastClientChangesVersion;
		Int64 _lastResultId;
		HashSet<Int64> _knownComponents = new HashSet<Int64>();
		readonly Dictionary<Int64, HashSet<Int32>> _pendingChanges = new Dictionary<Int64, HashSet<Int32>>();
		readonly Queue<RemoteGameRequest> _requests = new Queue<RemoteGameRequest>();
		readonly List<KeyValuePair<Int64, Object>> _requestResults = new List<KeyValuePair<Int64, Object>>();
		readonly Dictionary<Int64, Action<Object>> _waitingRequests = new Dictionary<Int64, Action<Object>>();

		/// <summary>
		/// Changes each time the participant enters a room; it is the client's ClientId.
		/// </summary>
		public Int64 Id { get { return this._id; } }

		/// <summary>
		/// The room of the participant; null once it has disconnected. Its components stay in the room
		/// it leaves, and report IsOwnerDisconnected.
		/// </summary>
		public RemoteGameRoom Room
		{
			get { return this._room; }
			set
			{
				RemoteGameRoom oldRoom = this._room;
				if (oldRoom != null)
					lock (oldRoom._RoomLock)
						oldRoom._participants.Remove(this);

				lock (this._writeLock)
				{
					this._room = value;
					this._id = Interlocked.Increment(ref _lastId);
					this._knownComponents.Clear();
					this._pendingChanges.Clear();
				}

				if (value != null)
					lock (value._RoomLock)
						value._participants.Add(this);
			}
		}

		/// <summary>
		/// Holds this participant's messages back until the returned object is disposed.
		/// </summary>
		public IDisposable BeginUpdates()
		{
			return new _NotificationsDisablerForServer(this);
		}

		/// <summary>
		/// Creates a component owned by this participant in its room: only its client may change it,
		/// and only its client sees it unless visibleToAll.
		/// </summary>
		public T CreateComponent<T>(Boolean visibleToAll = false) where T : RemoteGameComponent
		{
			RemoteGameRoom room = this._room;
			if (room == null)
				throw new RemoteGameException("The participant is in no room.");

			return room._CreateComponent<T>(this, visibleToAll);
		}

		/// <summary>
		/// Sends a request to the client, which runs the action it registered for its type. onResult
		/// gets the action's result.
		/// </summary>
		public void Request(RemoteGameRequest request, Action<Object> onResult = null)
		{
			if (request == null)
				throw new ArgumentNullException("request");

			lock (this._writeLock)
			{
				if (onResult != null)
				{
					request._expectedResultId = ++this._lastResultId;
					this._waitingRequests.Add(request._expectedResultId, onResult);
				}
				this._requests.Enqueue(request);
			}
			this._Flush();
		}

		internal void _AddPendingChange(Int64 componentId, Int32 index)
		{
			HashSet<Int32> indexes;
			if (!this._pendingChanges.TryGetValue(componentId, out indexes))
				this._pendingChanges.Add(componentId, indexes = new HashSet<Int32>());
			indexes.Add(index);
		}

		/// <summary>
		/// Sends what changed for this participant since the last message: components it now sees or no
		/// longer sees, changed values, and then one message for each queued request.
		/// </summary>
		internal void _Flush()
		{
			RemoteGameRoom room = this._room;
			if (room == null)
				return;

			lock (room._RoomLock)
				lock (this._writeLock)
				{
					if (room != this._room || !room._started || !this._areNotificationsEnabled || this._stream == null)
						return;

					var added = new List<KeyValuePair<Type, Int64>>();
					var changes = new List<KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>>();
					var visible = new HashSet<Int64>();
					foreach (RemoteGameComponent component in room._components.Values)
					{
						if (!component._IsVisibleTo(this))
							continue;

						visible.Add(component._id);
						HashSet<Int32> indexes;
						KeyValuePair<Int32, Object>[] values = null;
						if (!this._knownComponents.Contains(component._id))
						{
							added.Add(new KeyValuePair<Type, Int64>(component._commonType, component._id));
							values = component._values.ToArray();
						}
						else if (this._pendingChanges.TryGetValue(component._id, out indexes))
							values = indexes.Select(index => new KeyValuePair<Int32, Object>(index, component._values.GetValueOrDefault(index))).ToArray();

						if (values != null && values.Length != 0)
							changes.Add(new KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>(component._id, values));
					}
					Int64[] removed = this._knownComponents.Where(id => !visible.Contains(id)).ToArray();
					this._knownComponents = visible;
					this._pendingChanges.Clear();

					var info = new _ServerChangesInfo { _participantId = this._id };
					if (added.Count != 0)
						info._addedComponents = added.ToArray();
					if (removed.Length != 0)
						info._removedComponents = removed;
					if (changes.Count != 0)
						info._componentChanges = new _ComponentChanges(++this._changesVersion, this._id, changes.ToArray());

					Boolean mustSend = this._sentId != this._id || added.Count != 0 || removed.Length != 0 || changes.Count != 0;
					this._sentId = this._id;
					while (mustSend || this._requests.Count != 0 || this._requestResults.Count != 0)
					{
						// The client resolves the components a request names while reading it, before it
						// adds the message's new components: a request waits for the next message.
						if (this._requests.Count != 0 && info._addedComponents == null)
							info._request = this._requests.Dequeue();
						if (this._requestResults.Count != 0)
						{
							info._requestResults = this._requestResults.ToArray();
							this._requestResults.Clear();
						}

						try
						{
							this._serializer.Serialize(this._stream, info);
							this._stream.Flush();
						}
						catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
						{
							// The reader thread ends the participant.
						}

						mustSend = false;
						info = new _ServerChangesInfo { _participantId = this._id };
					}
				}
		}

		/// <summary>
		/// Runs the connection on the caller's thread until the client disconnects.
		/// </summary>
		internal void _Run(IConnection connection, Assembly[] commonAssemblies, Action<RemoteGameParticipant> onConnected)
		{
			try
			{
				_InitializationData initializationData = new _InitializationData(commonAssemblies);
				var context = new _RemoteGameContext();
				BinarySerializer reader = initializationData._CreateSerializer(typeof(_ClientChangesInfo));
				reader.Context = new StreamingContext(StreamingContextStates.All, context);

				lock (this._writeLock)
				{
					this._stream = connection.Stream;
					this._serializer = initializationData._CreateSerializer(typeof(_ServerChangesInfo));
					this._serializer.Serialize(this._stream, initializationData);
					this._stream.Flush();
				}
				onConnected(this);

				IUdpConnection udpConnection = connection as IUdpConnection;
				if (udpConnection != null)
				{
					BinarySerializer udpReader = initializationData._CreateSerializer(typeof(_ComponentChanges));
					UnlimitedThreadPool.Run(() => this._UdpReader(udpConnection, udpReader));
				}

				while (true)
				{
					// A request may name components of the room the participant is in when it arrives.
					RemoteGameRoom room = this._room;
					context._lock = room == null ? null : room._RoomLock;
					context._components = room == null ? null : room._components;
					this._Receive((_ClientChangesInfo)reader.Deserialize(this._stream));
				}
			}
			catch (Exception exception) when (exception is IOException || exception is SerializationException || exception is ObjectDisposedException)
			{
			}
			finally
			{
				this.Room = null;
				connection.Dispose();
			}
		}

		void _UdpReader(IUdpConnection connection, BinarySerializer serializer)
		{
			Byte[] datagram;
			while ((datagram = connection.UdpReceive()) != null)
			{
				try
				{
					using (MemoryStream stream = new MemoryStream(datagram))
						for (stream.Position = connection.UdpHeaderSize; stream.Position < stream.Length; )
							this._Receive(new _ClientChangesInfo { _changes = (_ComponentChanges)serializer.Deserialize(stream) });
				}
				catch (SerializationException)
				{
					// A damaged datagram: TCP brings the same changes.
				}
			}
		}

		void _Receive(_ClientChangesInfo info)
		{
			RemoteGameRoom room;
			while ((room = this._room) != null)
			{
				lock (room._RoomLock)
				{
					if (room != this._room)
						continue;

					// Changes come over TCP and UDP alike: each version is applied once, in order.
					_ComponentChanges changes = info._changes;
					if (changes != null && changes._version == this._lastClientChangesVersion + 1)
					{
						this._lastClientChangesVersion++;
						foreach (KeyValuePair<Int64, KeyValuePair<Int32, Object>[]> change in changes._changes)
						{
							// Only the owner's client may change a component.
							RemoteGameComponent component = room._components.GetValueOrDefault(change.Key);
							if (component != null && component._owner == this && !component.IsOwnerDisconnected)
								component._ApplyVolatileValues(change.Value, null, this);
						}
					}

					if (info._requestResults != null)
						foreach (KeyValuePair<Int64, Object> requestResult in info._requestResults)
						{
							Action<Object> onResult;
							lock (this._writeLock)
							{
								onResult = this._waitingRequests[requestResult.Key];
								this._waitingRequests.Remove(requestResult.Key);
							}
							onResult(requestResult.Value);
						}

					RemoteGameRequest request = info._request;
					if (request != null)
					{
						Object result = room._RunAction(this, request);
						if (request._expectedResultId != 0)
							lock (this._writeLock)
								this._requestResults.Add(new KeyValuePair<Int64, Object>(request._expectedResultId, result));
						this._Flush();
					}
					return;
				}
			}
		}
	}
}
