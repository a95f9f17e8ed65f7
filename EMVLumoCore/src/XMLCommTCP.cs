/*
 * Runs a single-client TCP server on all IPv4 interfaces that exchanges UTF-8 text messages, each
 * ended by a NUL character. Start launches two background threads: Listen accepts one connection,
 * starts the asynchronous receive chain in ReceiveData, then writes queued messages through
 * SendData until the connection drops, while IsAlive queues a status message at a configured
 * interval. Received messages wait in m_ReceiveQueue for Receive, and Send fills m_SendQueue.
 * Changes to the socket and the connection flag are serialized on m_ConnectionLock. Disconnect
 * closes the client after an idle timeout unless KeepSocketOpen is set, and Close stops
 * everything.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren {
    public enum CommAPIType {
        XMLComm,
        DoPayComm
    }

    internal class XMLCommTCP {
        public event ErrorMessageEventHandler HasErrorMessage;

        /// <summary>
        /// Without a subscriber the error goes to a debugging break marked as unhandled.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage) {
            // Raise the event by using the () operator.
            if (HasErrorMessage != null) {
                HasErrorMessage("XMLCommTCP", functionName, errorMessage);
            } else {
                Debugging.BreakHere("XMLCommTCP", functionName, "[Event not handled] " + errorMessage);
            }
        }
        
        /// <summary>
        /// Cleared by Close or by a failed constructor; both thread loops exit when they see it
        /// false.
        /// </summary>
        private bool m_Running = true;
        /// <summary>
        /// True from accept until a failed send, a zero-byte read, a socket error or Disconnect;
        /// Send, Receive and Listen's send loop all depend on it.
        /// </summary>
        private bool m_Connected = false;
        private int m_ServerPort = 1234;
        /// <summary>
        /// Milliseconds Disconnect waits without outgoing data before closing; zero or less closes
        /// at once.
        /// </summary>
        private int m_DisconnectTimeout = 2000;

        /// <summary>
        /// True while part of a message has arrived but no complete one is queued yet, so
        /// Disconnect does not close mid-message.
        /// </summary>
        private bool m_Receiving = false;
        private string m_HostIP = "0.0.0.0";
        private bool m_KeepSocketOpen = false;

        private DataStorage m_Storage;
        private TxtLogger m_TxtLogger;
        private TimeOuts m_DisconnectTimer;
        private TcpListener m_Listener;
        private TcpClient m_Client;
        private Thread m_ListenThread = null;
        private Thread m_IsAliveThread = null;

        static private int m_BufferSize = 2048;
        private SyncQueue m_ReceiveQueue = new SyncQueue();
        private SyncQueue m_SendQueue = new SyncQueue();
        /// <summary>
        /// m_Decoder holds the bytes of a UTF-8 character split across reads until the rest arrive,
        /// and m_StringBuffer holds the text after the last NUL until the message is complete.
        /// </summary>
        private byte[] m_Buffer = new byte[m_BufferSize];
        private string m_StringBuffer = "";
        private Decoder m_Decoder = Encoding.UTF8.GetDecoder();
        private char[] m_CharBuffer = new char[m_BufferSize];
        
        /// <summary>
        /// Guards m_Client, m_Connected and the socket calls across the Listen thread, receive
        /// callbacks and Disconnect; SendData takes it again inside Listen's lock, which works
        /// because Monitor locks are reentrant.
        /// </summary>
        private object m_ConnectionLock = new object();
        
        private IAsyncResult m_CurrentAsyncResult = null;

        public XMLCommTCP(ref DataStorage Storage, int Port, int Timeout, ref TxtLogger txtLogger) {
            try {
                m_ServerPort = Port;
                m_DisconnectTimeout = Timeout;

                m_Storage = Storage;
                m_TxtLogger = txtLogger;

                // The listener starts here, so connections wait in its backlog until Start runs
                // Listen.
                IPAddress address = IPAddress.Parse(m_HostIP);
                m_Listener = new TcpListener(address, m_ServerPort);
                m_Listener.Start();
            }
            catch (System.Exception e) {
                OnErrors("XMLCommTCP", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "Exception on  XMLCommTCP initialization: " + e.Message);
                // With m_Running false, the threads from Start exit at once.
                m_Running = false;
            }
        }

        public int DisconnectTimeout {
            get { return m_DisconnectTimeout; }
            set { m_DisconnectTimeout = value; }
        }

        public bool KeepSocketOpen {
            get { return m_KeepSocketOpen; }
            set { m_KeepSocketOpen = value; }
        }
        
        public void Close() {
            // Cleared first so that IsAlive ends at its next wake-up; Listen is aborted directly.
            m_Running = false;
            try {
                if (m_ListenThread != null)
                    m_ListenThread.Abort();

                if (m_Client != null) {
                    m_Client.Close();
                    m_Client = null;
                }

                if (m_Listener != null) {
                    m_Listener.Stop();
                    m_Listener = null;
                }
            }
            catch (Exception e) {
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "Close(): " + e.Message);
                OnErrors("Close", e.Message);
            }
        }

        public void Start() {
            // Previous threads are aborted before being replaced; background threads do not keep
            // the process alive.
            if (m_ListenThread != null)
                m_ListenThread.Abort();

            m_ListenThread = new Thread(Listen);
            m_ListenThread.Name = "XMLCommTCP_Listen";
            m_ListenThread.IsBackground = true;
            m_ListenThread.Start();

            if (m_IsAliveThread != null)
                m_IsAliveThread.Abort();
            m_IsAliveThread = new Thread(IsAlive);
            m_IsAliveThread.Name = "XMLCommTCP_IsAlive";
            m_IsAliveThread.IsBackground = true;
            m_IsAliveThread.Start();
        }

        /// <summary>
        /// Send data to client
        /// </summary>
        public bool Send(XMLCommMessage msg) {
            bool retValue = false;
            // A message sent with no client connected is dropped; true means queued, not yet
            // written.
            if (m_Connected) {
                m_SendQueue.Enqueue(msg.ToString());
                retValue = true;
            }
            return retValue;
        }

        /// <summary>
        /// Receive data from client
        /// </summary>
        public string Receive() {
            string retValue = "";
            // An empty string is returned while disconnected.
            if (m_Connected) {
                retValue = m_ReceiveQueue.Dequeue();
            }
            return retValue;
        }

        /// <summary>
        /// Isalive thread
        /// </summary>
        private void IsAlive() {
            try {
                string interval = "60000";
                // The interval in milliseconds defaults to 60000 and is read once; a non-numeric
                // setting makes Convert.ToInt32 throw, which is reported and ends this thread.
                m_Storage.GetSettingString(@"EMVLumoAgent_IsAliveInterval", ref interval);

                while (m_Running) {
                    XMLCommMessage isAlive = new XMLCommMessage();
                    isAlive.StatusUpdate(1000, "IsAlive " + DateTime.Now);

                    // Only queued while connected, so none pile up between clients.
                    if (m_Connected) {
                        m_SendQueue.Enqueue(isAlive.ToString());    
                    }
                    Thread.Sleep(Convert.ToInt32(interval));
                }
            }
            catch (Exception e) {
                OnErrors("IsAlive", e.Message);
            }
        }

        /// <summary>
        /// CLose connection if needed
        /// </summary>
        public void Disconnect() {
            // The loop below returns, leaving the socket open, when received messages are unread,
            // KeepSocketOpen becomes set or a message is half received; it breaks to close when
            // the client is already gone or the timer expires.
            if (m_KeepSocketOpen)
                return;

            m_DisconnectTimer = new TimeOuts(m_DisconnectTimeout);
            // Queued outgoing data restarts the timer, so with a 2000 ms timeout the socket closes
            // about 2000 ms after the send queue was last seen non-empty.
            while (m_DisconnectTimeout > 0) {
                if (m_ReceiveQueue.Count > 0)
                    return;
                if (m_KeepSocketOpen)
                    return;
                if (m_Receiving)
                    return;
                if (!m_Connected || m_Client == null || m_Client.Client == null || !m_Client.Client.Connected)
                    break;
                if (m_SendQueue.Count != 0 && m_Connected) {
                    m_DisconnectTimer = new TimeOuts(m_DisconnectTimeout);
                } else {
                    if (m_DisconnectTimer.HasTimedOut() == true)
                        break;
                    System.Threading.Thread.Sleep(1);
                }
            }

            // Closing under the lock keeps SendData and ReceiveData off the socket during
            // shutdown; the cleared flag also ends Listen's send loop.
            lock (m_ConnectionLock) {
                try {
                    m_Connected = false;
                    if (m_Client != null) {
                        if (m_Client.Client != null) {
                            m_Client.Client.Shutdown(SocketShutdown.Both);
                            m_Client.Client.Close();
                        }
                        m_Client.Close();
                    }

                    m_TxtLogger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.ErrorLog, "Client disconnected.");
                }
                catch (Exception e) {
                    m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "Exception on Disconnect(): " + e.Message);
                    OnErrors("Disconnect", e.Message);
                }
                finally {
                    // Emptied even when closing throws, so nothing from this client reaches the
                    // next one.
                    if (m_SendQueue.Count > 0)
                        m_SendQueue.Clear();
                    if (m_ReceiveQueue.Count > 0)
                        m_ReceiveQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Send data to client
        /// </summary>
        private bool SendData() {
            try {
                string str = m_SendQueue.Dequeue();
                // An empty string means nothing was queued, and Listen then sleeps briefly.
                if (str == "")
                    return false;
                
                // Each message ends with a NUL, the same delimiter ReceiveData splits incoming
                // text on.
                str += '\0';
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
                lock (m_ConnectionLock) {
                    if (m_Connected) {
                        m_Client.Client.Send(bytes);
                    }
                }

                // The log shows the bytes actually sent, trailing NUL included.
                str = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                m_TxtLogger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.ErrorLog, string.Format("Sent: {0}", str));
                return true;
            }
            catch (Exception e) {
                OnErrors("Send(Ex)", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "Exception while sending (" + e.Message + ")");
                // connection died somehow
                // cleanup
            }
            // Reached only after an exception; Listen's send loop then ends, clears both queues
            // and waits for a new client.
            m_Connected = false;
            return false;
        }

        /// <summary>
        /// Receive data from client
        /// </summary>
        private void ReceiveData(IAsyncResult ar) {
            // BeginReceive callback on a thread-pool thread; each successful pass starts the next
            // BeginReceive, forming a chain that lasts until the connection ends.
            int bytesRead = 0;
            Socket socket = null;

            lock (m_ConnectionLock) {

                try {
                    
                    if (!m_Connected) {
                        m_Receiving = false;
                        return;
                    }
                    
                    // Get the socket that handles the client request
                    socket = (Socket)ar.AsyncState;
                    // check & decode
                    if (socket.Connected) {
                        bytesRead = socket.EndReceive(ar);
                    } else {
                        m_Receiving = false;
                        return;
                    }

                    // if there are no more bytes to read then the client has disconnected
                    if (bytesRead < 1) {
                        // A zero-byte read means the peer closed its side.
                        m_Receiving = false;
                        m_Connected = false;
                        socket.Close();
                        return;
                    }

                    m_Receiving = true;
                    // GetChars returns the count of decoded chars; an unfinished UTF-8 character
                    // stays in the decoder.
                    m_StringBuffer += new string(m_CharBuffer, 0, m_Decoder.GetChars(m_Buffer, 0, bytesRead, m_CharBuffer, 0));

                    // Splits on every NUL. Example: buffered "<a/>", NUL, "<b/>", NUL, "<c" queues
                    // "<a/>" and "<b/>" and keeps "<c"; empty pieces from consecutive NULs are
                    // logged but not queued.
                    while (m_StringBuffer.IndexOf('\0') != -1) {
                        int pos = m_StringBuffer.IndexOf('\0');
                        string line = m_StringBuffer.Substring(0, pos);

                        m_StringBuffer = m_StringBuffer.Substring(pos + 1, m_StringBuffer.Length - (pos + 1));

                        m_TxtLogger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.ErrorLog, string.Format("Recv: {0}", line));
                        
                        if (line != "") {
                            m_ReceiveQueue.Enqueue(line);
                            m_Receiving = false;
                        }
                    }

                    // See if we have more data coming?
                    if (socket.Connected) {
                        m_CurrentAsyncResult = socket.BeginReceive(m_Buffer, 0, m_BufferSize, SocketFlags.None, ReceiveData, socket);
                    }
                }
                catch (Exception e) {
                    OnErrors("Receive(Ex)", e.Message);
                    m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "Exception while receiving (" + e.Message + ")");

                    // Only a SocketException marks the connection lost.
                    if (e is SocketException)
                        m_Connected = false;
                }
            }
        }

        /// <summary>
        /// Listen incoming connections
        /// </summary>
        private void Listen() {

            // One client at a time: a new connection is accepted only after the previous one ends.
            while (m_Running) {

                try {
                    // Polling Pending every 50 ms instead of blocking in AcceptTcpClient lets the
                    // thread notice m_Running turning false.
                    while (m_Running) {
                        if (m_Listener.Pending())
                            break;
                        Thread.Sleep(50);
                    }
                    if (!m_Running) {
                        break;
                    }
                    Socket handler;

                    lock (m_ConnectionLock) {
                        try {
                            m_Client = m_Listener.AcceptTcpClient();
                            handler = m_Client.Client;
                            m_Connected = true;
                            m_TxtLogger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.ErrorLog, "Client connected. (" + IPAddress.Parse(((IPEndPoint)m_Client.Client.RemoteEndPoint).Address.ToString()) + ":" + ((IPEndPoint)m_Client.Client.RemoteEndPoint).Port + ")");
                            // The socket goes in as AsyncState so ReceiveData can retrieve it and
                            // end the read.
                            m_CurrentAsyncResult = m_Client.Client.BeginReceive(m_Buffer, 0, m_BufferSize, SocketFlags.None, ReceiveData, handler);
                        }
                        catch (Exception e) {
                            OnErrors("Listen(A)", e.Message);
                            throw;
                        }
                    }
                    // Sends until the flag drops, sleeping 10 ms whenever the queue was empty.
                    while (m_Connected) {
                        bool sent = false;
                        lock (m_ConnectionLock) {
                            sent = SendData();
                        }
                        if (sent == false) {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                    
                    // clean up
                    m_SendQueue.Clear();
                    m_ReceiveQueue.Clear();
                }
                catch (Exception e) {
                    // After reporting, the outer loop goes back to waiting for a connection while
                    // m_Running holds.
                    OnErrors("Listen(Ex)", e.Message);
                    m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "Exception while listening (" + e.Message + ")");
                }
            }
        }
    
    }
}
