using System;
using System.Net.Sockets;
using System.Reflection;

using Jalmevia.Remoting.Udp;
using Jalmevia.Threading;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// Accepts clients on a port and hands each one, as a new TParticipant, to onConnected.
	/// </summary>
	public sealed class RemoteGameListener<TParticipant>
		: IDisposable
		where TParticipant : RemoteGameParticipant, new()
	{
		readonly TcpWithUdpListener _listener;
		readonly Action<TParticipant> _onConnected;
		readonly Assembly[] _commonAssemblies;

		/// <param name="commonAssemblies">
		/// The assemblies of the component and request classes that the server and the clients share.
		/// </param>
		public RemoteGameListener(Int32 port, Action<TParticipant> onConnected, params Assembly[] commonAssemblies)
		{
			if (onConnected == null)
				throw new ArgumentNullException("onConnected");

			this._onConnected = onConnected;
			this._commonAssemblies = commonAssemblies;
			RemoteGameProperty._Register(commonAssemblies);
			this._listener = new TcpWithUdpListener(port);
			UnlimitedThreadPool.Run(this._Accept);
		}

		void _Accept()
		{
			try
			{
				while (true)
				{
					TcpWithUdpConnection connection = this._listener.Accept();
					UnlimitedThreadPool.Run(() => new TParticipant()._Run(connection, this._commonAssemblies, participant => this._onConnected((TParticipant)participant)));
				}
			}
			catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
			{
				// Disposed.
			}
		}

		public void Dispose()
		{
			this._listener.Dispose();
		}
	}
}
