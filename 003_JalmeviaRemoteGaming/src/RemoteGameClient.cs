using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.Contracts;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Reflection;

using Jalmevia.Extensions;
using Jalmevia.Threading;
using Jalmevia.Remoting;
using Jalmevia.Remoting.Udp;
using Jalmevia.Serialization;

using Jalmevia.RemoteGaming.Internal;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// Client for a remote game.
	/// </summary>
	///
	public sealed class RemoteGameClient
		: ThreadSafeDisposable
	{
		readonly Dictionary<Int64, RemoteGameComponent> _components = new Dictionary<Int64, RemoteGameComponent>();
		readonly Dictionary<Type, ConstructorInfo> _realConstructors = new Dictionary<Type, ConstructorInfo>();

		IConnection _client;
		Stream _stream;

		Assembly[] _commonAssemblies;
		readonly Assembly[] _clientAssemblies;
		Int64 _lastVolatileValuesVersion;
		Int64 _clientId;

		BinarySerializer _udpSerializer;

		// used to process _clientChangesInfo in orders, and discharding repeated or ancient ones.
		Int64 _lastProcessedChangesVersion;
		Int64 _componentChangesVersion;

		Int64 _expectedResultId;
		List<KeyValuePair<Int64, Object>> _requestResults = new List<KeyValuePair<Int64, Object>>();

		// Usually just one value, but it might receive a few more.
		// When the first of this become of expected order, it is processed.
		List<_ComponentChanges> _futureChanges = new List<_ComponentChanges>();

		// Event used to generate an auto transaction request.
		internal ManagedAutoResetEvent _event = new ManagedAutoResetEvent(false);

		internal Boolean _notificationsEnabled = true;

		Queue<RemoteGameRequest> _requests = new Queue<RemoteGameRequest>();

		Dictionary<Int64, Action<Object>> _waitingRequests = new Dictionary<Int64, Action<Object>>();
		internal readonly Dictionary<Type, Func<RemoteGameRequest, Object>> _registeredActions = new Dictionary<Type, Func<RemoteGameRequest, Object>>();

		/// <summary>
		/// Initializes a new instance of the <see cref="Jalmevia.RemoteGaming.RemoteGameClient"/> class.
		/// </summary>
		///
		/// <param name="clientAssemblies">
		/// The assemblies to be scanned for Jalmevia.RemoteGame.RemoteGameComponents implementations.
		///
		/// If empty (or null), the Assembly.GetEntryAssembly() is used.
		///
		/// Note that adding new Type Converters or Custom Type Archivers won't be possible without
		/// adding all implemnting CustomTypeArchiversProviders assemblies here.
		/// </param>
		///
		public RemoteGameClient(params Assembly[] clientAssemblies)
		{
			// The entry assembly is used when no assemblies are given.
			if (clientAssemblies == null || clientAssemblies.Length == 0)
				this._clientAssemblies = new[] { Assembly.GetEntryAssembly() };
			else
				this._clientAssemblies = clientAssemblies;
		}
		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				// Pending callbacks are removed first and then called with null, so SyncRequest
				// callers wake up instead of waiting forever.
				Dictionary<Int64, Action<Object>> waitingRequests = this._waitingRequests;
				if (waitingRequests != null)
				{
					this._waitingRequests = null;
					foreach (Action<Object> waitingRequest in waitingRequests.Values)
						waitingRequest(null);
				}

				Disposer.Dispose(ref this._event);
				Disposer.Dispose(ref this._stream);
				Disposer.Dispose(ref this._client);

				this.Changed = null;
				this.ExceptionThrown = null;
			}

			base.Dispose(disposing);
		}
		internal Object _ClientLock { get { return this.DisposeLock; } }

		/// <summary>
		/// Gets the underlying connection.
		/// </summary>
		///
		/// <value>
		/// The connection.
		/// </value>
		///
		public IConnection Connection { get { return this._client; } }

		/// <summary>
		/// Gets the client ID.
		/// </summary>
		///
		/// <value>
		/// The client ID.
		/// </value>
		///
		public Int64 ClientId { get { return this._clientId; } }

		void _ClientReader()
		{
			try
			{
				_RemoteGameContext _remoteGameContext = new _RemoteGameContext();
				_remoteGameContext._lock = this.DisposeLock;
				_remoteGameContext._components = this._components;

				BinarySerializer bs = new BinarySerializer();
				bs.AddRecommendedDefaults();
				bs.AddDefaultTypeRecursive(typeof(_ServerChangesInfo));
				bs.AddDefaultTypeRecursive(typeof(_ClientChangesInfo));
				bs.Context = new StreamingContext(StreamingContextStates.All, _remoteGameContext);
				// The first message on the stream must be the initialization data. The UDP and
				// writer threads start only after it, because their serializers need the types it
				// registers.
				_InitializationData initializationData = (_InitializationData)bs.Deserialize(this._stream);
				this._Initialize(initializationData);
				initializationData.AddDefaultTypes(bs);

				if (this._client is IUdpConnection)
				{
					BinarySerializer udpSerializer = new BinarySerializer();
					udpSerializer.AddRecommendedDefaults();
					udpSerializer.AddDefaultTypeRecursive(typeof(_ComponentChanges));
					udpSerializer.AddDefaultTypeRecursive(typeof(_VolatileValues));

					initializationData.AddDefaultTypes(udpSerializer);

					this._udpSerializer = udpSerializer;

					UnlimitedThreadPool.Run(this._UdpReceiver, initializationData);
				}

				UnlimitedThreadPool.Run(this._ClientWriter, initializationData);

				// This loop ends only when an exception is thrown; the finally block then disposes
				// the client, which also stops the other threads.
				while (true)
				{
					// The deserializer reads the client id from the context, and it may change
					// after each applied message, so it is refreshed before each read.
					_remoteGameContext._ownerId = this._clientId;
					_ServerChangesInfo changes = (_ServerChangesInfo)bs.Deserialize(this._stream);
					this._ApplyServerChanges(changes);
				}
			}
			catch (Exception exception)
			{
				if (this.WasDisposed == false && !this._OnException(exception))
					throw;
			}
			finally
			{
				this.Dispose();
			}
		}

		void _ClientWriter(_InitializationData initializationData)
		{
			try
			{
				BinarySerializer bs = new BinarySerializer();
				bs.AddRecommendedDefaults();
				bs.AddDefaultTypeRecursive(typeof(_ServerChangesInfo));
				bs.AddDefaultTypeRecursive(typeof(_ClientChangesInfo));

				initializationData.AddDefaultTypes(bs);

				while (true)
				{
					_ClientChangesInfo clientChanges = this._GetClientChanges();

					// This client was disposed.
					if (clientChanges == null)
						return;

					bs.Serialize(this._stream, clientChanges);
					this._stream.Flush();
				}
			}
			catch (Exception exception)
			{
				if (this.WasDisposed == false && !this._OnException(exception))
					throw;
			}
			finally
			{
				this.Dispose();
			}
		}

		void _UdpReceiver(_InitializationData initializationData)
		{
			var client = this._client;
			if (client == null)
				return;

			IUdpConnection udpConnection = client as IUdpConnection;
			if (udpConnection == null)
				return;

			try
			{
				BinarySerializer bs = new BinarySerializer();
				bs.AddRecommendedDefaults();
				bs.AddDefaultTypeRecursive(typeof(_ComponentChanges));
				bs.AddDefaultTypeRecursive(typeof(_VolatileValues));

				initializationData.AddDefaultTypes(bs);

				while (this.WasDisposed == false)
				{
					byte[] buffer = udpConnection.UdpReceive();
					if (buffer == null)
						return;

					RemoteGameComponentChanges changesDictionary = new RemoteGameComponentChanges();
					using (MemoryStream stream = new MemoryStream(buffer))
					{
						// A datagram may hold several serialized objects back to back after the
						// connection header.
						stream.Position = udpConnection.UdpHeaderSize;

						while (stream.Position < stream.Length)
						{
							Object o = bs.Deserialize(stream);

							_VolatileValues volatileValues = o as _VolatileValues;
							if (volatileValues != null)
							{
								// The lock is taken for each object, and the Changed event is
								// raised once per datagram, outside the lock.
								lock (this.DisposeLock)
								{
									if (this.WasDisposed)
										return;

									this._ApplyVolatileValues(volatileValues, changesDictionary);
								}
								continue;
							}

							_ComponentChanges changes = (_ComponentChanges)o;
							lock (this.DisposeLock)
							{
								if (this.WasDisposed)
									return;

								this._ApplyComponentChanges(changes, false, changesDictionary);
							}
						}
					}
					changesDictionary._RemoveEmptyChanges();
					if (changesDictionary.Count > 0)
					{
						var eventHandler = this.Changed;
						if (eventHandler != null)
						{
							var eventArgs = new RemoteGameChangedEventArgs();
							eventArgs.ComponentChanges = changesDictionary;
							eventHandler(this, eventArgs);
						}
					}
				}
			}
			catch (Exception exception)
			{
				if (this.WasDisposed == false && !this._OnException(exception))
					throw;
			}
			finally
			{
				this.Dispose();
			}
		}

		void _ApplyVolatileValues(_VolatileValues volatileValues, RemoteGameComponentChanges changesDictionary)
		{
			if (volatileValues == null)
				return;

			// Volatile values older than or equal to the last applied version are ignored; ids of
			// unknown components are skipped.
			if (volatileValues._version <= this._lastVolatileValuesVersion)
				return;

			foreach (var component in volatileValues._values)
			{
				Int64 componentId = component.Key;

				RemoteGameComponent remoteGameComponent;
				if (this._components.TryGetValue(componentId, out remoteGameComponent))
				{
					RemoteGamePropertyChanges propertyChanges = changesDictionary._GetOrCreateValue(remoteGameComponent);
					remoteGameComponent._ApplyVolatileValues(component.Value, propertyChanges);
				}
			}

			this._lastVolatileValuesVersion = volatileValues._version;
		}

		void _ApplyServerChanges(_ServerChangesInfo changes)
		{
			var eventHandler = this.Changed;

			RemoteGameComponent[] newComponents = null;
			List<RemoteGameComponent> removedComponents = null;
			RemoteGameComponentChanges changesDictionary = null;

			lock (this.DisposeLock)
			{
				this.CheckUndisposed();

				// The first change of a client?
				if (changes._participantId != this._clientId)
				{
					this._clientId = changes._participantId;

					// Remove all accumulated future changes from a previous connection.
					Int32 length = this._futureChanges.Count;
					for (Int32 i = length - 1; i >= 0; --i)
					{
						if (this._futureChanges[i]._participantId < this._clientId)
							this._futureChanges.RemoveAt(i);
					}

					// Clear everything
					if (eventHandler == null)
					{
						foreach (RemoteGameComponent remoteGameComponent in this._components.Values)
							remoteGameComponent.Dispose();

						this._components.Clear();
					}
					else
					{
						removedComponents = this._components.Values.ToList();
						this._components.Clear();
					}
				}

				{
					// Process removed components
					Int64[] removedComponentsIds = changes._removedComponents;
					if (removedComponentsIds != null)
					{
						if (removedComponents == null)
							removedComponents = new List<RemoteGameComponent>(removedComponentsIds.Length);

						foreach (Int64 remove in removedComponentsIds)
						{
							RemoteGameComponent remoteGameComponent = this._components.GetValueOrDefault(remove);
							if (remoteGameComponent != null)
							{
								removedComponents.Add(remoteGameComponent);
								this._components.Remove(remove);
							}
						}
					}

					// Process added Components
					KeyValuePair<Type, Int64>[] addedComponents = changes._addedComponents;
					if (addedComponents != null)
					{
						newComponents = new RemoteGameComponent[addedComponents.Length];

						Int32 newComponentIndex = -1;
						foreach (KeyValuePair<Type, Int64> added in addedComponents)
						{
							Type commonType = added.Key;
							Int64 commonId = added.Value;

							ConstructorInfo realTypeConstructor = this._GetConstructorInfo(commonType);
							RemoteGameComponent remoteGameComponent = (RemoteGameComponent)(realTypeConstructor.Invoke(null));

							remoteGameComponent._roomLock = this.DisposeLock;
							remoteGameComponent._id = commonId;
							remoteGameComponent._client = this;
							this._components.Add(commonId, remoteGameComponent);
							newComponents[++newComponentIndex] = remoteGameComponent;
						}
					}

					// Process Component changes
					_ComponentChanges componentChanges = changes._componentChanges;

					// Process Volatile changes
					_VolatileValues volatileValues = changes._volatileValues;

					if (componentChanges != null || volatileValues != null)
					{
						changesDictionary = new RemoteGameComponentChanges();
						this._ApplyComponentChanges(componentChanges, true, changesDictionary);
						this._ApplyVolatileValues(volatileValues, changesDictionary);
					}
				}

				// OnInitialize runs only after this message's property changes are applied, so new
				// components start with their received values.
				if (newComponents != null)
				{
					foreach (RemoteGameComponent newComponent in newComponents)
						newComponent.OnInitialize();
				}

				// Check if any result arrived.
				var requestResults = changes._requestResults;
				if (requestResults != null)
				{
					foreach (KeyValuePair<Int64, Object> requestResult in requestResults)
					{
						Int64 id = requestResult.Key;
						// Throws if the server returns a result id this client is not waiting for.
						// The callback runs on the reader thread while DisposeLock is held.
						Action<Object> onResult = this._waitingRequests[id];

						this._waitingRequests.Remove(id);

						onResult(requestResult.Value);
					}
				}

				// Check if the server issued an action.
				RemoteGameRequest request = changes._request;
				if (request != null)
				{
					// The server action runs under both DisposeLock and the _registeredActions
					// lock; an unregistered request type throws, which ends the reader thread and
					// disposes the client.
					lock (this._registeredActions)
					{
						Object result = null;

						Func<RemoteGameRequest, Object> action;
						if (!this._registeredActions.TryGetValue(request.GetType(), out action))
							throw new RemoteGameException("Server requested an action of type " + request.GetType().FullName + " which is unsupported by this client.");

						result = action(request);

						// A result id of 0 means the server expects no reply; the result is queued
						// for _GetClientChanges to send.
						if (request._expectedResultId != 0)
						{
							// Wait until the next client transmission to flush the result.
							KeyValuePair<Int64, Object> requestResult = new KeyValuePair<Int64, Object>(request._expectedResultId, result);
							this._requestResults.Add(requestResult);
						}
						if (this._requestResults.Count > 0)
						{
							// If we ever have any requestResult to send, ensure an event is generated.
							this._event.Set();
						}
					}
				}
			}

			// The event is raised outside the lock, using the handler captured before the changes
			// were applied.
			if (eventHandler != null)
			{
				var eventArgs = new RemoteGameChangedEventArgs();
				if (newComponents != null)
					eventArgs.AddedComponents = new ReadOnlyCollection<RemoteGameComponent>(newComponents);
				if (removedComponents != null)
					eventArgs.RemovedComponents = new ReadOnlyCollection<RemoteGameComponent>(removedComponents);
				if (changesDictionary != null)
				{
					changesDictionary._RemoveEmptyChanges();
					if (changesDictionary.Count > 0)
						eventArgs.ComponentChanges = changesDictionary;
				}
				eventHandler(this, eventArgs);
			}

			// Removed components are disposed only after the event, so handlers can still read
			// them.
			if (removedComponents != null)
			{
				foreach (RemoteGameComponent removedComponent in removedComponents)
					removedComponent.Dispose();
			}
		}

		/// <summary>
		/// Returns whether the changes were taken. On the TCP path applyIfRepeated is true, so
		/// pending changes are still flushed even when this message is a repeat or null; on the UDP
		/// path a repeat is just dropped.
		/// </summary>
		bool _ApplyComponentChanges(_ComponentChanges componentChanges, Boolean applyIfRepeated, RemoteGameComponentChanges changesDictionary)
		{
			if (componentChanges == null)
			{
				if (applyIfRepeated)
				{
					this._ApplyFutureChangesImmediately(changesDictionary);
					return true;
				}
				return false;
			}

			Int64 changesVersion = componentChanges._version;

			// Repeated or too old message?
			if (changesVersion <= this._lastProcessedChangesVersion)
			{
				if (applyIfRepeated)
				{
					this._ApplyFutureChangesImmediately(changesDictionary);
					return true;
				}
				return false;
			}

			// Changes from this client's own participant id, and all TCP changes, are dropped only
			// if the same version is already pending.
			if (componentChanges._participantId == this._clientId || applyIfRepeated)
			{
				// Check for repeats
				foreach (_ComponentChanges futureChange in this._futureChanges)
				{
					if (changesVersion == futureChange._version)
					{
						if (applyIfRepeated)
						{
							this._ApplyFutureChangesImmediately(changesDictionary);
							return true;
						}
						return false;
					}
				}
			}
			else
			{
				// Check if a future message was detected.
				foreach (_ComponentChanges futureChange in this._futureChanges)
				{
					if (changesVersion < futureChange._version)
					{
						if (applyIfRepeated)
						{
							this._ApplyFutureChangesImmediately(changesDictionary);
							return true;
						}
						return false;
					}
				}
			}

			this._futureChanges.Add(componentChanges);

			// Quickly try to apply changes in the right way possible.
			this._ApplyFutureChangesImmediately(changesDictionary);
			return true;
		}
		/// <summary>
		/// Applies every pending change in version order and advances _lastProcessedChangesVersion
		/// only across an unbroken run. Example: last processed 4, pending 5, 6 and 8: 5 and 6 are
		/// applied and counted, 8 is applied but stays pending until 7 arrives, and is then applied
		/// again.
		/// </summary>
		void _ApplyFutureChangesImmediately(RemoteGameComponentChanges changesDictionary)
		{
			Int32 length = this._futureChanges.Count;
			if (length == 0)
				return;

			if (length > 1)
			{
				this._futureChanges.Sort(
					(_ComponentChanges a, _ComponentChanges b) =>
					{
						return a._version.CompareTo(b._version);
					});
			}

			// No property can be added or removed during this time.
			// _Property's _index won't change also.
			RemoteGameProperty._propertiesLock.EnterReadLock();
			try
			{
				foreach (_ComponentChanges componentChanges in this._futureChanges)
				{
					Boolean everyComponentWasFound = true;

					foreach (KeyValuePair<Int64, KeyValuePair<Int32, Object>[]> components in componentChanges._changes)
					{
						Int64 componentId = components.Key;
						KeyValuePair<Int32, Object>[] values = components.Value;

						RemoteGameComponent remoteGameComponent = this._components.GetValueOrDefault(componentId);
						if (remoteGameComponent == null)
						{
							everyComponentWasFound = false;
							continue;
						}

						RemoteGamePropertyChanges propertyChanges = changesDictionary._GetOrCreateValue(remoteGameComponent);

						remoteGameComponent._componentLock.EnterWriteLock();
						try
						{
							if (remoteGameComponent._wasDisposed)
								continue;

							Dictionary<Int32, Object> dictionary = remoteGameComponent._values;

							foreach (KeyValuePair<Int32, Object> value in values)
							{
								Object oldValue = dictionary.GetValueOrDefault(value.Key);

								Object newValue = value.Value;
								// A null value means the property was cleared, so the key is
								// removed rather than storing null; the change is still reported
								// with the old value.
								if (newValue == null)
									dictionary.Remove(value.Key);
								else
									dictionary[value.Key] = newValue;

								// Property keys are indexes into the property table that
								// _Initialize loads from the server, which is why that table must
								// not change while the read lock is held.
								RemoteGameProperty property = RemoteGameProperty._properties[value.Key];
								RemoteGamePropertyChange change = new RemoteGamePropertyChange(oldValue, newValue);
								propertyChanges._Set(property, change);
							}
						}
						finally
						{
							remoteGameComponent._componentLock.ExitWriteLock();
						}
					}

					// A change only counts as processed when every component it names already
					// exists, or when it belongs to an earlier connection's participant id;
					// otherwise it stays pending and is reapplied once the component has been
					// added.
					if (everyComponentWasFound || componentChanges._participantId < this._clientId)
					{
						if (componentChanges._version == this._lastProcessedChangesVersion + 1)
							this._lastProcessedChangesVersion++;
					}
				}
			}
			finally
			{
				RemoteGameProperty._propertiesLock.ExitReadLock();
			}

			// Remove all processed values
			{
				// Only the sorted prefix at or below _lastProcessedChangesVersion is dropped;
				// anything after a gap is kept for the next pass.
				Int32 futureChangesToRemove = length;

				for (Int32 i = 0; i < length; ++i)
				{
					if (this._futureChanges[i]._version > this._lastProcessedChangesVersion)
					{
						futureChangesToRemove = i;
						break;
					}
				}

				if (futureChangesToRemove > 0)
					this._futureChanges.RemoveRange(0, futureChangesToRemove);
			}
		}

		void _Initialize(_InitializationData initializationData)
		{
			lock (this.DisposeLock)
			{
				this.CheckUndisposed();

				this._commonAssemblies = initializationData._commonAssemblies;

				RemoteGameProperty._propertiesLock.EnterWriteLock();
				try
				{
					_AssemblyGenerator._propertiesDictionary.Clear();

					RemoteGameProperty._properties.Clear();
					RemoteGameProperty[] serverProperties = initializationData._propertyInfos;
					RemoteGameProperty._properties.AddRange(serverProperties);

					foreach (RemoteGameProperty serverProperty in serverProperties)
						_AssemblyGenerator._propertiesDictionary.Add(serverProperty.GetPropertyInfo(), serverProperty);
				}
				finally
				{
					RemoteGameProperty._propertiesLock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// With no handler, or if the handler does not set WasHandled, the exception is rethrown on
		/// the worker thread.
		/// </summary>
		Boolean _OnException(Exception exception)
		{
			var eventHandler = this.ExceptionThrown;
			if (eventHandler == null)
				return false;
			var eventArgs = new RemoteGameExceptionEventArgs();
			eventArgs.Exception = exception;
			eventHandler(this, eventArgs);
			return eventArgs.WasHandled;
		}

		/// <summary>
		/// The caller must hold DisposeLock. Across all client assemblies at most one subclass of
		/// commonType is allowed; if there is none, commonType itself is used. The result is cached
		/// per common type.
		/// </summary>
		ConstructorInfo _GetConstructorInfo(Type commonType)
		{
			ConstructorInfo ci;
			if (this._realConstructors.TryGetValue(commonType, out ci))
				return ci;

			Type foundType = null;
			foreach (Assembly clientAssembly in this._clientAssemblies)
			{
				ReadOnlyCollection<Type> types = commonType.GetSubClassesRecursive(clientAssembly);
				Int32 count = types.Count;
				if (count != 0)
				{
					if (count > 1 || foundType != null)
						throw new RemoteGameException("More than one possible implementation was found for " + commonType.FullName);

					foundType = types[0];
				}
			}
			if (foundType == null)
				foundType = commonType;

			ci = _AssemblyGenerator.GetConstructor(foundType);
			this._realConstructors.Add(commonType, ci);
			return ci;
		}

		_ClientChangesInfo _GetClientChanges()
		{
			ManagedAutoResetEvent transactionEvent = this._event;
			if (transactionEvent == null)
				return null;

			while (true)
			{
				// Wait until Changed or transaction triggers the event.
				transactionEvent.WaitOne();

				List<KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>> changesList;
				lock (this.DisposeLock)
				{
					if (this.WasDisposed)
						return null;

					changesList = new List<KeyValuePair<Int64, KeyValuePair<Int32, object>[]>>();
					foreach (RemoteGameComponent component in this._components.Values)
					{
						Int64 id = component._id;
						var changes = component._GetChanges();
						if (changes != null)
						{
							var idWithChanges = new KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>(id, changes);
							changesList.Add(idWithChanges);
						}
					}
				}

				KeyValuePair<Int64, Object>[] requestResults = null;
				// Results are queued by the reader thread under this same lock.
				lock (this._registeredActions)
				{
					if (this._requestResults.Count > 0)
					{
						requestResults = this._requestResults.ToArray();
						this._requestResults.Clear();
					}
				}

				_ComponentChanges componentChanges = null;
				// Without this check, nothing is sent and the loop waits for the next signal.
				if (changesList.Count > 0 || this._requests.Count > 0 || requestResults != null)
				{
					if (changesList.Count > 0)
					{
						// The version is advanced only when there are component changes, so
						// received versions are consecutive per participant id.
						this._componentChangesVersion++;
						componentChanges = new _ComponentChanges(this._componentChangesVersion, this._clientId, changesList.ToArray());

						var udpConnection = this._client as IUdpConnection;
						if (udpConnection != null)
						{
							BinarySerializer s = this._udpSerializer;
							if (s != null)
							{
								using (MemoryStream stream = new MemoryStream())
								{
									s.Serialize(stream, componentChanges);
									// Only payloads of up to 1024 bytes go over UDP. With a
									// guaranteed UDP connection the TCP message leaves them out;
									// with plain UDP they are sent over both, and the receiver
									// drops the duplicate by version.
									if (stream.Length <= 1024)
									{
										IGuaranteedUdpConnection guaranteedUdpConnection = udpConnection as IGuaranteedUdpConnection;
										if (guaranteedUdpConnection != null)
										{
											guaranteedUdpConnection.GuaranteedSend(stream.GetBuffer(), 0, (Int32)stream.Length);
											componentChanges = null;
										}
										else
											udpConnection.UdpSend(stream.GetBuffer(), 0, (Int32)stream.Length);
									}
								}
							}
						}
					}

					RemoteGameRequest transactionRequest = null;

					// Only one request is sent per message; if more are queued, the event is set
					// again so the next pass sends the next one.
					lock (this.DisposeLock)
					{
						Int32 requestsCount = this._requests.Count;
						if (requestsCount > 0)
						{
							transactionRequest = this._requests.Dequeue();

							// If there still are some more transactions, trigger the event again.
							if (requestsCount > 1)
								transactionEvent.Set();
						}
					}

					// This happens when the component changes went by guaranteed UDP and there is
					// no request or result; the writer then waits again.
					if (componentChanges == null && transactionRequest == null && requestResults == null)
						continue;

					return new _ClientChangesInfo
					{
						_clientId    = this._clientId,
						_changes     = componentChanges,
						_request     = transactionRequest,
						_requestResults = requestResults,
					};
				}
			}
		}

		internal void _GenerateNotificationIfNeeded()
		{
			lock (this.DisposeLock)
			{
				if (this.WasDisposed)
					return;

				// While notifications are disabled, local changes are collected but not sent until
				// the event is set again.
				if (this._notificationsEnabled)
					this._event.Set();
			}
		}

		/// <summary>
		/// Starts this client using the given host.
		/// </summary>
		///
		/// <param name="host">
		/// The host.
		/// </param>
		///
		/// <param name="port">
		/// The port.
		/// </param>
		///
		public void Start(String host, Int32 port)
		{
			TcpWithUdpConnection connection = new TcpWithUdpConnection(host, port, false, 8192, 57);

			try
			{
				this.Start(connection);
			}
			catch
			{
				connection.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Starts this client using the given connection.
		/// </summary>
		///
		/// <param name="connection">
		/// The commection used to communicate with a server.
		/// </param>
		///
		public void Start(IConnection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			lock (this.DisposeLock)
			{
				this.CheckUndisposed();

				// A client can be started only once; a disposed client cannot be restarted.
				if (this._stream != null)
					throw new RemoteGameException("This RemoteGameClient was already started.");

				this._client = connection;

				this._stream = this._client.Stream;
				// The reader first blocks on DisposeLock in _Initialize until this method releases
				// it.
				UnlimitedThreadPool.Run(this._ClientReader);
			}
		}

		/// <summary>
		/// Gets the components.
		/// </summary>
		///
		/// <returns>
		/// The components.
		/// </returns>
		///
		[Pure]
		public RemoteGameComponent[] GetComponents()
		{
			lock (this.DisposeLock)
			{
				// Returns null instead of throwing once the client is disposed.
				if (this.WasDisposed)
					return null;

				return this._components.Values.ToArray();
			}
		}

		/// <summary>
		/// Requests the specified request.
		/// </summary>
		///
		/// <param name="request">
		/// The request.
		/// </param>
		///
		/// <param name="onResult">
		/// The method to be executed when the transaction is complete .
		/// </param>
		///
		public void Request(RemoteGameRequest request, Action<Object> onResult = null)
		{
			if (request == null)
				throw new ArgumentNullException("request");

			lock (this.DisposeLock)
			{
				this.CheckUndisposed();

				// Result ids are only assigned when a callback is given; id 0 tells the server no
				// result is wanted.
				if (onResult != null)
				{
					this._expectedResultId++;
					request._expectedResultId = this._expectedResultId;
					this._waitingRequests.Add(this._expectedResultId, onResult);
				}

				this._requests.Enqueue(request);
				if (this._notificationsEnabled)
					this._event.Set();
			}
		}

		/// <summary>
		/// Same as Request, but the method call only returns when the request is done.
		/// </summary>
		///
		/// <remarks>
		/// This method potentially waits indefinetly for a Request result.
		/// </remarks>
		///
		/// <param name="request">
		/// The request.
		/// </param>
		///
		/// <returns>
		/// The request result.
		/// </returns>
		///
		public Object SyncRequest(RemoteGameRequest request)
		{
			// Returns null if the client is disposed before the result arrives. Results are
			// delivered on the reader thread, so calling this from that thread (in a Changed
			// handler or a registered action) waits forever.
			Object result = null;
			using (ManagedManualResetEvent waitEvent = new ManagedManualResetEvent())
			{
				this.Request(request,
					localResult =>
					{
						result = localResult;

						waitEvent.Set();
					});

				waitEvent.WaitOne();
				return result;
			}
		}

		/// <summary>
		/// Returns the implementation of a given Abstract component type.
		/// </summary>
		/// <param name="abstractComponentType">
		/// The abstract type.
		/// </param>
		/// <returns>
		/// The real type.
		/// </returns>
		/// 
		public Type GetImplementedType(Type abstractComponentType)
		{
			if (abstractComponentType == null)
				throw new ArgumentNullException("abstractComponentType");

			if (!abstractComponentType.IsAbstract)
				throw new ArgumentException("type is not abstract.", "abstractComponentType");

			if (!typeof(RemoteGameComponent).IsAssignableFrom(abstractComponentType))
				throw new ArgumentException("type must be a RemoteGameComponent type.", "abstractComponentType");

			ConstructorInfo ci;
			lock (this.DisposeLock)
			{
				this.CheckUndisposed();
				ci = this._GetConstructorInfo(abstractComponentType);
			}
			return ci.DeclaringType;
		}

		/// <summary>
		/// Disable notifications until the end of a using block.
		/// </summary>
		/// <remarks>
		/// This avoid multi-thread trashing by the sender, receiver and automatic request thread. It also makes the client silent when active.
		/// </remarks>
		/// <returns>
		/// A IDisposable which enables the notifications once Dispose() is called.
		/// </returns>
		/// 
		[Pure]
		public IDisposable BeginUpdates()
		{
			return new _NotificationsDisablerForClient(this);
		}

		/// <summary>
		/// Register an action to be performed when requested by the server.
		/// </summary>
		/// 
		/// <typeparam name="T">
		/// The type of the request with the same semantics of a command.
		/// </typeparam>
		/// 
		/// <param name="action">
		/// The action to be performed.
		/// </param>
		/// 
		/// <returns>
		/// A IDisposable which can unregister the action once disposed.
		/// </returns>
		/// 
		public IDisposable RegisterAction<T>(Func<T, Object> action) where T : RemoteGameRequest
		{
			if (action == null)
				throw new ArgumentNullException("action");

			// Actions are looked up by the request's exact runtime type, so a subclass request
			// does not reach an action registered for its base type.
			Func<RemoteGameRequest, Object> untypedAction = request => action((T)request);

			// Registering a second action for the same type throws from Dictionary.Add.
			lock (this._registeredActions)
				this._registeredActions.Add(typeof(T), untypedAction);

			return new _ClientUnregisterAction(this, typeof(T));
		}

		/// <summary>
		/// Register an action to be performed when requested by the server.
		/// </summary>
		/// 
		/// <typeparam name="T">
		/// The type of the request with the same semantics as a command.
		/// </typeparam>
		/// 
		/// <param name="action">
		/// The action to be performed.
		/// </param>
		/// 
		/// <returns>
		/// A IDisposable which can unregister the action once disposed.
		/// </returns>
		/// 
		public IDisposable RegisterAction<T>(Func<Object> action) where T : RemoteGameRequest
		{
			if (action == null)
				throw new ArgumentNullException("action");

			Func<RemoteGameRequest, Object> untypedAction = request => action();

			lock (this._registeredActions)
				this._registeredActions.Add(typeof(T), untypedAction);

			return new _ClientUnregisterAction(this, typeof(T));
		}

		/// <summary>
		/// Occurs when something in a RemoteGameComponent of this RemoteGameClient is changed.
		/// </summary>
		///
		public event EventHandler<RemoteGameChangedEventArgs> Changed;

		/// <summary>
		/// Occurs when an exception is thrown by this RemoteGameClient.
		/// </summary>
		///
		public event EventHandler<RemoteGameExceptionEventArgs> ExceptionThrown;
	}
}
