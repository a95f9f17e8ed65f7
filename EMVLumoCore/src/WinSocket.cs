/*
 * Wraps a TCP socket in the asynchronous Begin/End calls and reports progress through events. As a
 * client, Connect starts a connect whose callback begins a receive loop and raises OnConnect, and
 * SendData raises OnSendComplete when the send finishes. As a server, Listen accepts connections
 * and hands each socket to OnConnectionRequest; the caller passes it to Accept to make it the
 * current client. Both modes share one client socket and one 1024-byte receive buffer, and events
 * may be raised on socket callback threads.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace fi.zenleren
{
	public class WinSocket
	{

		#region delegates

        public delegate void OnConnectEventHandler();
        public delegate void OnConnectionRequestEventHandler(Socket client);
        public delegate void OnDataArrivalEventHandler(int bytesize);
        public delegate void OnDisconnectionEventHandler();
        public delegate void OnErrorEventHandler(String errmsg);
        public delegate void OnSendCompleteEventHandler(int bytessent);

		#endregion

		#region events

        public event OnConnectionRequestEventHandler OnConnectionRequest;
        public event OnDisconnectionEventHandler OnDisconnection;
        public event OnConnectEventHandler OnConnect;
        public event OnDataArrivalEventHandler OnDataArrival;
        public event OnSendCompleteEventHandler OnSendComplete;
        public event OnErrorEventHandler OnError;

	
		#endregion

		public WinSocket()
		{
			// One receive buffer is reused by every receive; OnDataArrival handlers read it
			// through GetData before the next receive starts.
			data = new byte[ByteSize];
			_Status = 0;

		}

		#region methods

		public void Listen()
		{
			try
			{
				_listener = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
				IPEndPoint localEndPoint=new IPEndPoint(IPAddress.Any,_localport);
				_listener.Bind(localEndPoint);
				// Up to 100 pending connections may queue.
				_listener.Listen(100);
			}
			catch(Exception e)
			{
				if (OnError != null) OnError(e.ToString());
				// A listener that failed to bind is closed, and no accept is started on it.
				_listener.Close();
				return;
			}
			// Only one accept is pending at a time; WaitConnections starts the next one.
			_listener.BeginAccept(new AsyncCallback(WaitConnections),_listener);

		}

		private void WaitConnections(IAsyncResult iar)
		{
			try
			{
				Socket listener=(Socket)iar.AsyncState;
				Socket newclient=listener.EndAccept(iar);
				// The accepted socket is only passed to the handler; it is not stored until Accept
				// is called.
				if (OnConnectionRequest!=null) OnConnectionRequest(newclient);
			
			}
			catch (Exception e)
			{
				// StopListen closed the listener: no error, and no accept on it.
				if (e is ObjectDisposedException) return;
				if (OnError!=null) OnError(e.ToString());
				
				try
				{
					_listener.BeginAccept (new AsyncCallback(WaitConnections),_listener);
					// Returning here stops the BeginAccept after the catch from running a second
					// time.
					return;
				}
				catch (Exception e1)
				{
					if (OnError!=null) OnError(e1.ToString());
				}
			}
			try
			{
				_listener.BeginAccept (new AsyncCallback(WaitConnections),_listener);
			}
			catch (Exception e1)
			{
				if (OnError!=null) OnError(e1.ToString());
			}
		}
		public void Accept(Socket newclient)
		{
			try
			{
				// An earlier client is closed, which ends its receive loop, before the new one
				// replaces it.
				if (client != null) client.Close();
				client=newclient;
				// Starts the receive loop on the accepted client.
				client.BeginReceive(data,0,ByteSize,SocketFlags.None,new AsyncCallback(ReceiveData),client);
				_Status=STATUS_CONNECTED;
			}
			catch(Exception e)
			{
				if (OnError!=null) OnError(e.ToString());
                
			}
		}

		private void ReceiveData(IAsyncResult iar)
		{
			try
			{
				try
				{
					// A receive of a client that has since been replaced ends here.
					if (iar.AsyncState != client) return;
					SocketError errorCode=SocketError.Success;
					if (client.Connected)
					{
						int recv = client.EndReceive(iar, out errorCode);
						// A receive of 0 bytes with Success means the peer closed; it is treated
						// as a disconnect, and receiving stops.
						if (errorCode == SocketError.Success && recv != 0)
						{
							if (OnDataArrival != null) OnDataArrival(recv);
							// The next receive starts only after the handler returns, so data
							// still holds this chunk while the handler runs.
							client.BeginReceive(data, 0, ByteSize, SocketFlags.None, new AsyncCallback(ReceiveData), client);
						}
						else
						{
							_Status = STATUS_NOT_CONNECTED;
							if (OnDisconnection != null) OnDisconnection();
						}
					}
					else
					{
						_Status = STATUS_NOT_CONNECTED;
						if (OnDisconnection != null) OnDisconnection();
					}
				}
				catch (Exception e)
				{
					if (OnError != null) OnError(e.ToString());
				}
			}
			catch(Exception e)
			{
				if (OnError!=null) OnError(e.ToString());

			}
		}

		public void GetData(ref byte[] buffer, int bytestotal)
		{
			// The caller's array is replaced by a new one of bytestotal bytes, so bytestotal must
			// not exceed ByteSize.
			buffer=new byte[bytestotal];
			System.Buffer.BlockCopy(data,0,buffer,0,bytestotal);

		}

		public void Connect()
		{
			// Each call creates a new socket that replaces client, whatever its previous state.
			client=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			IPEndPoint remoteEndPoint=new IPEndPoint(IPAddress.Parse(_remoteIP),_remoteport);
			client.BeginConnect(remoteEndPoint,new AsyncCallback(Connected),client);	
		}
		private void Connected(IAsyncResult iar)
		{
			try
			{
				client=(Socket)iar.AsyncState;
				client.EndConnect(iar);
				client.BeginReceive(data,0,ByteSize,SocketFlags.None,new AsyncCallback(ReceiveData),client);
				_Status=STATUS_CONNECTED;
                if (OnConnect != null) OnConnect();
			}
			catch(Exception e)
			{
				// On failure the socket is closed and OnConnect is not raised, so callers see only
				// OnError.
				if (OnError!=null) OnError(e.ToString());
				((Socket)iar.AsyncState).Close();
			}
		}
		public void SendData(byte[] buffer)
		{
			try
			{
				// On a socket that is not connected, nothing is sent and OnSendComplete is never
				// raised.
				if (client.Connected)
				{
					client.BeginSend(buffer,0,buffer.Length,SocketFlags.None,new AsyncCallback(SendComplete), client);
				}
			}
			catch(Exception e)
			{
				if (OnError!=null) OnError(e.ToString());
			}
		}
		private void SendComplete(IAsyncResult iar)
		{
			int bytessent=0;
			try
			{
				Socket socket=(Socket)iar.AsyncState;
				bytessent=socket.EndSend(iar);
                if (OnSendComplete != null) OnSendComplete(bytessent);
			}
			catch(Exception e)
			{
				if (OnError!=null) OnError(e.ToString());
			}
		}
		public void Close()
		{
			try
			{
				client.Close();
                // OnDisconnection is raised on an explicit close, before Status changes.
                if (OnDisconnection != null) OnDisconnection();
                _Status=STATUS_NOT_CONNECTED;
			}
			catch (Exception e)
			{
				if (OnError!=null) OnError(e.ToString());
			}
		}

		public void StopListen()
		{
			try
			{
				_listener.Close();
                if (OnDisconnection != null) OnDisconnection();
                _Status=STATUS_NOT_CONNECTED;
			}
			catch (Exception e)
			{
				if (OnError!=null) OnError(e.ToString());
			}
		}

		#endregion

		#region properties

		public object Status 
		{
			get
			{
				// Returns the boxed int 0 or 1 from the constants below.
				return _Status;
			}
		}

		public int LocalPort 
		{
			get
			{
				return _localport;
			}
			set
			{
				_localport=value;
			}
		}
		public int RemotePort 
		{
			get
			{
				return _remoteport;
			}
			set
			{
				_remoteport=value;
			}
		}
		public string RemoteIP 
		{
			get
			{
				return _remoteIP;
			}
			set
			{
				_remoteIP=value;
			}
		}

		#endregion

		#region definitions

        const int ByteSize = 1024;
        const int STATUS_NOT_CONNECTED = 0;
        const int STATUS_CONNECTED = 1;

		#endregion

		#region variables

        Socket _listener;
        Socket client;
        int _localport;
        int _remoteport;
        string _remoteIP;
        byte[] data;
        int _Status;

		#endregion
	}
}
