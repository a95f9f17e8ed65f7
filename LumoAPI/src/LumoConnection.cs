/*
 * Keeps one TCP link to a host and port, reads from it asynchronously, decodes the bytes as UTF-8
 * and splits the text at null characters into messages handed to MessageReceived handlers on
 * thread-pool threads. SendMessage writes null-terminated UTF-8 text on the same stream. Connect
 * opens the link and starts the read loop, and each OnDataRead issues the next read, so only one
 * read is pending at a time. Any exception, or a read of zero bytes, goes through Dispose, which
 * clears the stream and raises ConnectionClosed. Every method that touches the stream or the text
 * buffer holds _connectionLock.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Text;

namespace LumoAPI
{
    class LumoConnection
    {
        private string _hostname;
        private int _port;
        private TcpClient _tcpClient;
        private NetworkStream _networkStream;
        /// <summary>
        /// A read returns at most 1024 bytes, so a long message can span several reads and is
        /// joined in _message.
        /// </summary>
        private byte[] _buffer = new byte[1024];
        /// <summary>
        /// Decoded text that has not yet reached its terminating null character.
        /// </summary>
        private string _message = "";
        // Keeps the start of a multi-byte character that a read cut off until the next read ends it.
        private Decoder _decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Set only once a stream exists and the first read is started; Dispose resets it.
        /// </summary>
        private bool _connected = false;

        /// <summary>
        /// Monitor locks are reentrant, so Dispose can run while Connect, OnDataRead or SendMessage
        /// already hold this lock.
        /// </summary>
        private object _connectionLock = new Object();

        /// <summary>
        /// Receives one complete message without its terminating null character.
        /// </summary>
        public delegate void MessageReceivedEventHandler(string message);
        public delegate void ConnectionClosedEventHandler();

        public event MessageReceivedEventHandler MessageReceived;
        public event ConnectionClosedEventHandler ConnectionClosed;

        public LumoConnection(string hostname, int port)
        {
            this._hostname = hostname;
            this._port = port;
        }

        /// <summary>
        /// False from a close until Connect opens the link again.
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
        }

        public bool Connect()
        {
            lock (_connectionLock)
            {
                try
                {
                    // A call while already connected makes no new socket and returns true.
                    if (_connected == false)
                    {
                        Logger.Instance.WriteLog("Connecting to Lumo in " + _hostname + ":" + _port);
                        // This constructor connects synchronously and throws on failure; the catch
                        // then runs Dispose, so a failed attempt also raises ConnectionClosed.
                        _tcpClient = new TcpClient(_hostname, _port);
                        _networkStream = _tcpClient.GetStream();
                        if (_networkStream != null)
                        {
                            _connected = true;
                            // The stream is passed as the async state so OnDataRead can tell
                            // whether the callback belongs to the current stream.
                            _networkStream.BeginRead(_buffer, 0, _buffer.Length, new AsyncCallback(OnDataRead), _networkStream);
                        }
                    }
                }
                catch (Exception)
                {
                    Dispose();
                }

                return _connected;
            }
        }

        public void Dispose()
        {
            lock (_connectionLock)
            {
                if (_networkStream != null)
                {
                    _networkStream.Dispose();
                    _networkStream = null;
                }
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient = null;
                }
                _connected = false;

                // Raised on every call while a handler is subscribed, even when nothing was open,
                // and it runs on the calling thread while the lock is held.
                if (ConnectionClosed != null)
                {
                    ConnectionClosed();
                }
            }
        }

        private void OnDataRead(IAsyncResult result)
        {
            try
            {
                lock (_connectionLock)
                {
                    if (_networkStream != null && result.AsyncState == _networkStream)
                    {
                        // The checks stop a late callback from using a stream that Dispose has
                        // already cleared, or the stream of a newer connection.
                        var readCount = _networkStream.EndRead(result);
                        //Get actual message content, so remove null characters from the buffer contents.
                        if (readCount > 0)
                        {
                            // GetCharCount on a Decoder leaves its state alone, so GetChars then
                            // decodes the same bytes and keeps any cut-off character for the next
                            // read.
                            var messageContent = new char[_decoder.GetCharCount(_buffer, 0, readCount)];
                            _decoder.GetChars(_buffer, 0, readCount, messageContent, 0);
                            _message = _message + new string(messageContent);

                            // Example: with _message "<a>\0<b", "<a>" is raised and "<b" stays;
                            // after the next read appends ">\0", "<b>" is raised.
                            while (_message.IndexOf("\0") > -1)
                            {
                                var startIndex = _message.IndexOf("<");
                                // Only one character is dropped per pass, and only when '<' exists
                                // past the start: "x<a>\0" becomes "<a>\0". Without any '<',
                                // IndexOf gives -1 and nothing is dropped.
                                if (startIndex > 0)
                                {
                                    _message = _message.Substring(1);
                                }

                                if (MessageReceived != null)
                                    MessageReceived.BeginInvoke(_message.Substring(0, _message.IndexOf("\0")), OnMessageHandled, null);

                                _message = _message.Substring(_message.IndexOf("\0") + 1);
                            }
                            // The next read starts only after the buffer has been processed, so
                            // _buffer is never refilled while it is being decoded.
                            _networkStream.BeginRead(_buffer, 0, _buffer.Length, new AsyncCallback(OnDataRead), _networkStream);
                        }
                        else
                        {
                            // A read of zero bytes means the remote side closed the stream.
                            Dispose();
                        }
                    }
                }
            }
            catch (Exception)
            {
                Dispose();
            }
        }

        private void OnMessageHandled(IAsyncResult result)
        {
            try
            {
                // Ends the call on the delegate that began it, which stays valid after an
                // unsubscribe; a handler's exception ends here rather than the process.
                ((MessageReceivedEventHandler)((AsyncResult)result).AsyncDelegate).EndInvoke(result);
            }
            catch (Exception exc)
            {
                Logger.Instance.WriteLog("Exception in message handler: " + exc.Message);
            }
        }

        /// <summary>
        /// Returns false without closing anything when no stream exists; a failed write closes the
        /// connection. The lock keeps two sends from interleaving their bytes.
        /// </summary>
        public bool SendMessage(string message)
        {
            lock (_connectionLock)
            {
                var success = false;
                try
                {
                    if (_networkStream != null)
                    {
                        //Add terminating null character
                        message = message + "\0";
                        // UTF-8 encodes the null character as a single zero byte, which marks the
                        // end of the message on the wire.
                        var messageBytes = UTF8Encoding.UTF8.GetBytes(message);
                        _networkStream.Write(messageBytes, 0, messageBytes.Length);
                        success = true;
                    }
                }
                catch (Exception)
                {
                    success = false;
                    Dispose();
                }
                return success;
            }
        }
    }
}
