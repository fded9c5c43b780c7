// Stand-in for the maker's core library (namespaces Jalmevia and Jalmevia.Caching): only the members this project calls.
using System;
using System.IO;

namespace Jalmevia
{
	/// <summary>
	/// Disposes once, under DisposeLock, so that the other threads of an object can check WasDisposed
	/// under the same lock.
	/// </summary>
	public abstract class ThreadSafeDisposable : IDisposable
	{
		readonly Object _disposeLock = new Object();
		volatile Boolean _wasDisposed;

		protected Object DisposeLock { get { return _disposeLock; } }

		public Boolean WasDisposed { get { return _wasDisposed; } }

		protected void CheckUndisposed()
		{
			if (_wasDisposed)
				throw new ObjectDisposedException(GetType().FullName);
		}

		public void Dispose()
		{
			lock (_disposeLock)
			{
				if (_wasDisposed)
					return;

				_wasDisposed = true;
				Dispose(true);
			}
		}

		protected virtual void Dispose(Boolean disposing)
		{
		}
	}

	public static class Disposer
	{
		/// <summary>
		/// Sets the variable to null, then disposes what it held, if anything.
		/// </summary>
		public static void Dispose<T>(ref T value) where T : class, IDisposable
		{
			T oldValue = value;
			value = null;
			if (oldValue != null)
				oldValue.Dispose();
		}
	}

	/// <summary>
	/// A file written from start to end; Length counts the bytes written so far.
	/// </summary>
	public sealed class CachedFile : IDisposable
	{
		readonly FileStream _stream;

		CachedFile(FileStream stream)
		{
			_stream = stream;
		}

		public static CachedFile Create(String path, Int64 length)
		{
			return new CachedFile(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, (Int32)Math.Min(Math.Max(length, 1), 65536)));
		}

		public Int64 Length { get; private set; }

		public void Write(Byte[] bytes)
		{
			_stream.Write(bytes, 0, bytes.Length);
			Length += bytes.Length;
		}

		public void Dispose()
		{
			_stream.Dispose();
		}
	}
}

namespace Jalmevia.Caching
{
	public static class GCUtils
	{
		public static void KeepAlive(Object value)
		{
			GC.KeepAlive(value);
		}
	}
}
