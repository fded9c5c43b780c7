// Stand-in for the maker's core library (namespace Jalmevia.Threading): only the members this project calls.
using System;
using System.Threading;

namespace Jalmevia.Threading
{
	public static class UnlimitedThreadPool
	{
		public static void Run(Action action)
		{
			new Thread(() => action()) { IsBackground = true }.Start();
		}

		public static void Run<T>(Action<T> action, T parameter)
		{
			Run(() => action(parameter));
		}
	}

	/// <summary>
	/// An event that Dispose also releases: every waiter returns once it is disposed.
	/// </summary>
	public class ManagedManualResetEvent : IDisposable
	{
		readonly Boolean _autoReset;
		Boolean _isSet;
		Boolean _wasDisposed;

		public ManagedManualResetEvent(Boolean initialState = false)
			: this(initialState, false)
		{
		}

		protected ManagedManualResetEvent(Boolean initialState, Boolean autoReset)
		{
			_isSet = initialState;
			_autoReset = autoReset;
		}

		public void Set()
		{
			lock (this)
			{
				_isSet = true;
				Monitor.PulseAll(this);
			}
		}

		public void WaitOne()
		{
			lock (this)
			{
				while (!_isSet && !_wasDisposed)
					Monitor.Wait(this);

				if (_autoReset)
					_isSet = false;
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				_wasDisposed = true;
				Monitor.PulseAll(this);
			}
		}
	}

	public sealed class ManagedAutoResetEvent : ManagedManualResetEvent
	{
		public ManagedAutoResetEvent(Boolean initialState)
			: base(initialState, true)
		{
		}
	}
}
