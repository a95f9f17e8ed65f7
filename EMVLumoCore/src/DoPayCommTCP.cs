/*
 * Runs a one-client-at-a-time TCP server that reads a UTF-8 message framed by EmvCard tags and
 * writes replies encoded as ISO-8859-15, falling back to ASCII. The constructor settles host and
 * port, where stored settings can override the port argument, and then starts the listener at
 * once. Listen must then run until a client connects. Receive and Send both use the client stored
 * by the latest Listen. Close ends that client and keeps the listener, while CloseAll also clears
 * the running flag so that a polling Listen returns false.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;

using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;


namespace fi.zenleren
{
    class DoPayCommTCP
    {
        /* Event declarations */
        public event ErrorMessageEventHandler HasErrorMessage;

        /* Error handling */
        private void OnErrors(string functionName, string errorMessage)
        {
            // Reports to subscribers with this class name as the source; with no subscriber the
            // message goes to the debugging hook, marked as unhandled.
            if (HasErrorMessage != null)
                HasErrorMessage("DoPayCommTCP", functionName, errorMessage);
            else
                Debugging.BreakHere("DoPayCommTCP", functionName, ("[Event not handled] " + errorMessage));
        }

        private int m_ServerPort = 1024;
        private string m_HostIP = "0.0.0.0";

        private TcpListener m_Listener;
        private TcpClient m_Client;
        private DataStorage m_Storage;
        private TxtLogger m_TxtLogger;
        /// <summary>
        /// Only CloseAll clears this flag. Listen's loop checks it every 50 ms, so another thread
        /// can make Listen give up.
        /// </summary>
        private bool m_Running = true;

        /// <summary>
        /// The port argument is stored before ReadConfiguration so that a stored setting can
        /// override it. Parse and Start run only after the settings are known, and neither is
        /// guarded here: an invalid stored IP or a port already in use throws from the constructor.
        /// </summary>
        public DoPayCommTCP(ref DataStorage Storage, int Port, ref TxtLogger txtLogger)
        {
            this.m_ServerPort = Port;
            this.m_Storage = Storage;
            this.m_TxtLogger = txtLogger;

            ReadConfiguration();

            IPAddress localAddr = IPAddress.Parse(m_HostIP);

            this.m_Listener = new TcpListener(localAddr, m_ServerPort);
            this.m_Listener.Start();

        }

        /// <summary>
        /// Stops the listener when the object is finalized, so the port is released even if
        /// CloseAll was never called.
        /// </summary>
        ~DoPayCommTCP()
        {
            if (this.m_Listener != null)
                this.m_Listener.Stop();
            this.m_Listener = null;
        }

        private void ReadConfiguration()
        {
            try
            {
                // Value starts as an empty string, so if GetSetting leaves it unchanged the check
                // skips the override. A non-numeric port makes Convert.ToInt32 throw; the catch
                // reports it, the IP setting is then never read, and both fields keep their
                // earlier values.
                object Value = "";
                m_Storage.GetSetting("EMVLumo_OldTCP_ServerPort", ref Value);
                if (Value.ToString() != "")
                    this.m_ServerPort = Convert.ToInt32(Value);

                Value = "";
                m_Storage.GetSetting("EMVLumo_OldTCP_ServerIP", ref Value);
                if (Value.ToString() != "")
                    this.m_HostIP = ((string)Value);

                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_DEBUG, TxtLogger.LogType.TXT_IP_LISTEN, "ReadConfiguration() - Server: " + m_HostIP + ":" + m_ServerPort.ToString());

            }
            catch (Exception Ex)
            {
                OnErrors("ReadConfiguration", Ex.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "ReadConfiguration() failed. (" + Ex.Message + ")");
            }
        }       

        public bool Listen()
        {
            

            try
            {
                while (m_Running)
                {
                    // Pending is polled rather than blocking in AcceptTcpClient so the loop can
                    // see m_Running turn false; a blocked accept would not notice the flag.
                    if (m_Listener.Pending())
                    {                        
                        this.m_Client = m_Listener.AcceptTcpClient();
                        break;
                    }
                    Thread.Sleep(50);
                }
                
                
                // Execution gets here either after the break with a client or because CloseAll
                // cleared the flag. This check tells the two apart, so nothing is logged when
                // stopping.
                if (!m_Running)
                    return false;

                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_DEBUG, TxtLogger.LogType.TXT_IP_LISTEN, "Listen() - Client connected. (" + IPAddress.Parse(((IPEndPoint)m_Client.Client.RemoteEndPoint).Address.ToString()) + ":" + ((IPEndPoint)m_Client.Client.RemoteEndPoint).Port.ToString() + ")");
                
                Thread.Sleep(100);
                return true;
            }
            catch (SocketException e)
            {
                OnErrors("Listen(A)", e.Message);
            }
            catch (InvalidOperationException e)
            {
                // Pending and AcceptTcpClient throw this once the listener has been stopped, for
                // example by CloseAll on another thread. Both kinds of failure make Listen return
                // false.
                OnErrors("Listen(B)", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Reads 256-byte chunks until the peer closes the stream or the accumulated text holds the
        /// closing tag, so a message split across reads is joined. The result is null when no
        /// complete element arrived, an empty string after an exception, and otherwise all the text
        /// read, including anything that followed the closing tag in the same chunk.
        /// </summary>
        public String Receive()
        {
            Byte[] buffer = new Byte[256];
            Char[] chars = new Char[256];
            Decoder utf8 = System.Text.Encoding.UTF8.GetDecoder();
            // Data stays null when the very first read returns 0. Concatenating onto null simply
            // yields the new text.
            String Data = null;

            try
            {
                // Get a stream object for reading and writing
                NetworkStream myStream = m_Client.GetStream();

                int bytesRead;

                // Loop to receive all the data sent by the client.
                while ((bytesRead = myStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // Translate data bytes to a UTF-8 string; the decoder keeps a character split between reads.
                    Data += new String(chars, 0, utf8.GetChars(buffer, 0, bytesRead, chars, 0));
                    if (Data.IndexOf("</EmvCard>") > 0)
                        break;
                }

                // A peer that disconnects without sending both tags yields null here, which
                // differs from the empty string returned on failures.
                if (Data == null || Data.IndexOf("<EmvCard") == -1)
                    return null;
                if (Data.IndexOf("</EmvCard>") == -1)
                    return null;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                OnErrors("Receive(SocketEx)", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "Receive() - SocketException:" + e.Message);
                return "";
            }
            catch (Exception ex)
            {
                OnErrors("Receive(Ex)", ex.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "Receive() - Exception:" + ex.Message);
                return "";
            }

            m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_DEBUG, TxtLogger.LogType.TXT_IP_LISTEN, "Recv: " + Data.ToString());
            return Data;            
        }

        /// <summary>
        /// Connected reflects the socket's last operation, so a peer that closed since then can
        /// pass this check. Write then throws, and the catch blocks turn that into false.
        /// </summary>
        public Boolean Send(String data)
        {
            // Happens when other side closed connection, but returned some data
            // EFTPOS Client seems to not to accept any answer after connection closed
            // Lets skip that to avoid error
            if (m_Client == null || !m_Client.Client.Connected)
                return false;

            try
            {
                System.Text.Encoding encoding;
                // GetEncoding throws if code page 28605 is not available in the runtime. ASCII is
                // then used, and it turns every non-ASCII character into a question mark.
                try
                {
                    encoding = System.Text.Encoding.GetEncoding(28605); // Latin 9 (ISO-8859-15)
                }
                catch
                {
                    encoding = System.Text.Encoding.ASCII;
                }

                // Translate the passed message into Latin 9 and store it as a Byte array.
                Byte[] sendBytes = encoding.GetBytes(data);

                NetworkStream myStream = m_Client.GetStream();

                // Send the message to the connected TcpServer. 
                myStream.Write(sendBytes, 0, sendBytes.Length);

                // Decoding the sent bytes back means the log shows any substituted characters
                // exactly as they went out, rather than the original input.
                string postString = encoding.GetString(sendBytes, 0, sendBytes.Length);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_DEBUG, TxtLogger.LogType.TXT_IP_LISTEN, string.Format("Sent: {0}", postString));

                return true;
            }
            catch (SocketException e)
            {
                OnErrors("Send(SocketEx)", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "Send() - SocketException:" + e.Message);
            }
            catch (Exception ex)
            {
                OnErrors("Send(Ex)", ex.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "Send() - Exception:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Clearing m_Running and then sleeping 100 ms gives a Listen loop on another thread at
        /// least one 50 ms poll to exit before the listener stops. Nothing restarts the listener,
        /// so the object cannot listen again afterwards.
        /// </summary>
        public void CloseAll()
        {
            try
            {
                m_Running = false;
                Thread.Sleep(100);
                if (m_Listener != null)
                    m_Listener.Stop();

                if( m_Client != null )
                    m_Client.Close();
            }
            catch (Exception ex)
            {
                OnErrors("CloseAll", ex.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "CloseAll() - Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Closes the current client but keeps the listener for the next Listen. Connections
        /// already queued are accepted, read once through Receive and closed, which discards their
        /// messages. m_Client ends up as the last of these closed clients.
        /// </summary>
        public void Close()
        {
            try
            {
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_DEBUG, TxtLogger.LogType.TXT_IP_LISTEN, "Closing Connection");
                this.m_Client.Close();
                if (m_Listener.Pending())
                {
                    m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_DEBUG, TxtLogger.LogType.TXT_IP_LISTEN, "Flushing Socket");
                    while (m_Listener.Pending())
                    {
                        this.m_Client = m_Listener.AcceptTcpClient();
                        Receive();
                        this.m_Client.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrors("Close", ex.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.LEVEL_ERROR, TxtLogger.LogType.TXT_IP_LISTEN, "Close() - Exception:" + ex.Message);
            }

        }
    }
}
