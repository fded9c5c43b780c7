using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Jalmevia.Threading;

using Jalmevia.RemoteGaming.Internal;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// A place on the server with components and participants. Once started, it updates its animation
	/// each frame on its own thread and sends each participant what it sees; it disposes itself when the
	/// animation ends. Requests run under the room's lock, between frames.
	/// </summary>
	public class RemoteGameRoom
		: ThreadSafeDisposable
	{
		static Int64 _lastComponentId;

		internal readonly Dictionary<Int64, RemoteGameComponent> _components = new Dictionary<Int64, RemoteGameComponent>();
		internal readonly List<RemoteGameParticipant> _participants = new List<RemoteGameParticipant>();
		readonly Dictionary<Type, Func<RemoteGameParticipant, RemoteGameRequest, Object>> _actions = new Dictionary<Type, Func<RemoteGameParticipant, RemoteGameRequest, Object>>();
		internal Boolean _started;
		Int32 _frameMilliseconds;
		AnimationsAnimation _animation;

		internal Object _RoomLock { get { return this.DisposeLock; } }

		/// <summary>
		/// Creates a component of the room, seen by every participant.
		/// </summary>
		public T CreateComponent<T>() where T : RemoteGameComponent
		{
			return this._CreateComponent<T>(null, true);
		}

		internal T _CreateComponent<T>(RemoteGameParticipant owner, Boolean visibleToAll) where T : RemoteGameComponent
		{
			lock (this.DisposeLock)
			{
				this.CheckUndisposed();

				T component = (T)_AssemblyGenerator.GetConstructor(typeof(T)).Invoke(null);
				component._id = Interlocked.Increment(ref _lastComponentId);
				component._roomLock = this.DisposeLock;
				component._room = this;
				component._commonType = RemoteGameProperty._GetCommonType(typeof(T));
				component._owner = owner;
				component._ownerId = owner == null ? 0 : owner._id;
				component._visibleToAll = visibleToAll;
				this._components.Add(component._id, component);
				return component;
			}
		}

		public RemoteGameComponent[] GetComponents()
		{
			lock (this.DisposeLock)
				return this._components.Values.ToArray();
		}

		/// <summary>
		/// Runs the action for each request of type T that a participant of this room sends, until the
		/// returned object is disposed. Requests of a type with no action get a null result.
		/// </summary>
		public IDisposable RegisterAction<T>(Func<Object> action) where T : RemoteGameRequest
		{
			if (action == null)
				throw new ArgumentNullException("action");

			return this.RegisterAction<T>((participant, request) => action());
		}

		public IDisposable RegisterAction<T>(Func<RemoteGameParticipant, T, Object> action) where T : RemoteGameRequest
		{
			if (action == null)
				throw new ArgumentNullException("action");

			lock (this._actions)
				this._actions.Add(typeof(T), (participant, request) => action(participant, (T)request));

			return new _ClientUnregisterAction(this._actions, typeof(T));
		}

		internal Object _RunAction(RemoteGameParticipant participant, RemoteGameRequest request)
		{
			Func<RemoteGameParticipant, RemoteGameRequest, Object> action;
			lock (this._actions)
				this._actions.TryGetValue(request.GetType(), out action);

			return action == null ? null : action(participant, request);
		}

		/// <summary>
		/// Starts the frames: every frameMilliseconds the animation is updated and the changes are sent.
		/// </summary>
		public void Start(Int32 frameMilliseconds, AnimationsAnimation animation)
		{
			if (animation == null)
				throw new ArgumentNullException("animation");

			lock (this.DisposeLock)
			{
				this.CheckUndisposed();
				if (this._started)
					throw new RemoteGameException("This RemoteGameRoom was already started.");

				this._frameMilliseconds = frameMilliseconds;
				this._animation = animation;
				this._started = true;
			}
			UnlimitedThreadPool.Run(this._Run);
		}

		void _Run()
		{
			while (true)
			{
				Thread.Sleep(this._frameMilliseconds);
				lock (this.DisposeLock)
				{
					if (this.WasDisposed)
						return;

					if (!this._animation.Update())
					{
						this.Dispose();
						return;
					}

					this.ApplyChangesImmediately();
				}
			}
		}

		/// <summary>
		/// Sends the pending changes to every participant now, instead of at the end of the frame.
		/// </summary>
		public void ApplyChangesImmediately()
		{
			lock (this.DisposeLock)
				foreach (RemoteGameParticipant participant in this._participants)
					participant._Flush();
		}

		internal void _Changed(RemoteGameComponent component, Int32 index, RemoteGameParticipant source)
		{
			foreach (RemoteGameParticipant participant in this._participants)
				if (participant != source)
					participant._AddPendingChange(component._id, index);
		}

		internal void _Remove(RemoteGameComponent component)
		{
			lock (this.DisposeLock)
				this._components.Remove(component._id);
		}

		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				foreach (RemoteGameComponent component in this._components.Values.ToArray())
					component.Dispose();

				this.ApplyChangesImmediately();
			}

			base.Dispose(disposing);
		}
	}
}
