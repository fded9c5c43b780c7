// Stand-in for the maker's core library (namespaces Jalmevia.Remoting and Jalmevia.Remoting.Udp): a TCP connection
// with a UDP side channel on the same port, both ends; only the members this project calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Jalmevia.Threading;

namespace Jalmevia.Remoting
{
	public interface IConnection : IDisposable
	{
		Stream Stream { get; }
	}
}

namespace Jalmevia.Remoting.Udp
{
	public interface IUdpConnection : IConnection
	{
		/// <summary>
		/// Blocks until a datagram arrives; it still starts with the UdpHeaderSize bytes of the header.
		/// Returns null once the connection is closed.
		/// </summary>
		Byte[] UdpReceive();

		void UdpSend(Byte[] buffer, Int32 offset, Int32 count);

		Int32 UdpHeaderSize { get; }
	}

	public interface IGuaranteedUdpConnection : IUdpConnection
	{
		void GuaranteedSend(Byte[] buffer, Int32 offset, Int32 count);
	}

	/// <summary>
	/// The server writes a random 8-byte key on the TCP stream first; each datagram starts with it, so
	/// the listener knows whose it is.
	/// </summary>
	public sealed class TcpWithUdpConnection : IUdpConnection
	{
		readonly TcpClient _tcp;
		readonly Byte[] _header;
		readonly UdpClient _udp;
		readonly TcpWithUdpListener _listener;
		internal readonly BlockingCollection<Byte[]> _received;
		internal IPEndPoint _remoteUdpEndPoint;

		public TcpWithUdpConnection(String host, Int32 port, Boolean useNagleAlgorithm, Int32 bufferSize, Int32 udpTimeToLive)
		{
			_tcp = new TcpClient(host, port);
			_tcp.NoDelay = !useNagleAlgorithm;
			NetworkStream stream = _tcp.GetStream();
			_header = new Byte[8];
			for (Int32 read = 0, count; read < 8; read += count)
				if ((count = stream.Read(_header, read, 8 - read)) == 0)
					throw new IOException("The server closed the connection.");

			Stream = new _DuplexStream(_tcp, bufferSize);
			IPEndPoint server = (IPEndPoint)_tcp.Client.RemoteEndPoint;
			_udp = new UdpClient(server.AddressFamily);
			_udp.Client.Ttl = (Int16)udpTimeToLive;
			_udp.Connect(server);
		}

		internal TcpWithUdpConnection(TcpClient tcp, TcpWithUdpListener listener, Byte[] header)
		{
			_tcp = tcp;
			_tcp.NoDelay = true;
			_listener = listener;
			_header = header;
			_received = new BlockingCollection<Byte[]>();
			_tcp.GetStream().Write(header, 0, header.Length);
			Stream = new _DuplexStream(_tcp, 8192);
		}

		public Stream Stream { get; private set; }

		public Int32 UdpHeaderSize { get { return _header.Length; } }

		public Byte[] UdpReceive()
		{
			try
			{
				if (_received != null)
					return _received.Take();

				IPEndPoint from = null;
				return _udp.Receive(ref from);
			}
			catch (Exception exception) when (exception is InvalidOperationException || exception is SocketException || exception is ObjectDisposedException)
			{
				return null;
			}
		}

		public void UdpSend(Byte[] buffer, Int32 offset, Int32 count)
		{
			Byte[] datagram = new Byte[_header.Length + count];
			_header.CopyTo(datagram, 0);
			Buffer.BlockCopy(buffer, offset, datagram, _header.Length, count);
			if (_listener == null)
				_udp.Send(datagram, datagram.Length);
			else if (_remoteUdpEndPoint != null)
				_listener._udp.Send(datagram, datagram.Length, _remoteUdpEndPoint);
		}

		public void Dispose()
		{
			_tcp.Close();
			if (_udp != null)
				_udp.Close();
			if (_listener != null)
			{
				_listener._Remove(_header);
				_received.CompleteAdding();
			}
		}
	}

	/// <summary>
	/// Accepts TcpWithUdpConnections: a TCP listener and a UDP socket on the same port.
	/// </summary>
	public sealed class TcpWithUdpListener : IDisposable
	{
		readonly TcpListener _tcp;
		internal readonly UdpClient _udp;
		readonly Dictionary<Int64, TcpWithUdpConnection> _connections = new Dictionary<Int64, TcpWithUdpConnection>();
		readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

		public TcpWithUdpListener(Int32 port)
		{
			_tcp = new TcpListener(IPAddress.Any, port);
			_tcp.Start();
			_udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
			UnlimitedThreadPool.Run(_UdpReceiver);
		}

		public TcpWithUdpConnection Accept()
		{
			TcpClient tcp = _tcp.AcceptTcpClient();
			Byte[] header = new Byte[8];
			_random.GetBytes(header);
			var connection = new TcpWithUdpConnection(tcp, this, header);
			lock (_connections)
				_connections[BitConverter.ToInt64(header, 0)] = connection;
			return connection;
		}

		internal void _Remove(Byte[] header)
		{
			lock (_connections)
				_connections.Remove(BitConverter.ToInt64(header, 0));
		}

		void _UdpReceiver()
		{
			try
			{
				while (true)
				{
					IPEndPoint from = null;
					Byte[] datagram = _udp.Receive(ref from);
					if (datagram.Length < 8)
						continue;

					TcpWithUdpConnection connection;
					lock (_connections)
						_connections.TryGetValue(BitConverter.ToInt64(datagram, 0), out connection);
					if (connection == null)
						continue;

					connection._remoteUdpEndPoint = from;
					try
					{
						connection._received.Add(datagram);
					}
					catch (InvalidOperationException)
					{
					}
				}
			}
			catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
			{
			}
		}

		public void Dispose()
		{
			_tcp.Stop();
			_udp.Close();
		}
	}

	/// <summary>
	/// Buffers each direction on its own, so that one thread may read while another writes.
	/// </summary>
	sealed class _DuplexStream : Stream
	{
		readonly TcpClient _tcp;
		readonly BufferedStream _reader;
		readonly BufferedStream _writer;

		public _DuplexStream(TcpClient tcp, Int32 bufferSize)
		{
			_tcp = tcp;
			_reader = new BufferedStream(tcp.GetStream(), bufferSize);
			_writer = new BufferedStream(tcp.GetStream(), bufferSize);
		}

		public override Boolean CanRead { get { return true; } }
		public override Boolean CanSeek { get { return false; } }
		public override Boolean CanWrite { get { return true; } }
		public override Int64 Length { get { throw new NotSupportedException(); } }
		public override Int64 Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override Int64 Seek(Int64 offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(Int64 value) { throw new NotSupportedException(); }
		public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count) { return _reader.Read(buffer, offset, count); }
		public override void Write(Byte[] buffer, Int32 offset, Int32 count) { _writer.Write(buffer, offset, count); }
		public override void Flush() { _writer.Flush(); }

		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
				_tcp.Close();
			base.Dispose(disposing);
		}
	}
}
