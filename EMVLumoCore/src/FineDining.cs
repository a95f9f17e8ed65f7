/*
 * Runs a loop on an EMV payment terminal: it prompts for a number, sends it as a GetRFP request
 * over a loopback TCP connection, reads back a SetRFPError reply, then waits for the terminal's
 * transaction and shows any error text. Start blocks its calling thread. It polls shared flags and
 * the terminal's last method call, calling Application.DoEvents and sleeping briefly between
 * checks. Terminal status and input events, and socket events, set those flags and the three
 * AutoResetEvents. SendRFPToOscar must run before ProcessMessage, because the socket handler fills
 * the m_MessageBuffer that ProcessMessage parses. Stop ends the loop only after the current round
 * finishes.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using fi.zenleren.EMVLumoUtil.Storage;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoEvents;

namespace fi.zenleren
{
    public class FineDining
    {
        private EMVLumo                 m_Lumo = null;
        private DataStorage             m_Storage = null;
        private TxtLogger               m_TxtLogger = null;
        private bool                    m_Running = false;
        /// <summary>
        /// Set by SendDoDisplay and cleared by the EndDoDisplay status update; SendDoDisplay spins
        /// until it is false.
        /// </summary>
        private bool                    m_waitingForDoDisplay = false;
        /// <summary>
        /// This event and the next two are signalled from socket callbacks by ws_Connected,
        /// ws_DataArrival and ws_SendComplete, and SendRFPToOscar waits on them in the order
        /// connect, send, reply.
        /// </summary>
        private AutoResetEvent          m_ConnectedHandle = new AutoResetEvent(false);
        private AutoResetEvent          m_GotMessageEvent = new AutoResetEvent(false);
        private AutoResetEvent          m_SendCompleteEvent = new AutoResetEvent(false);
        private EMVLumo.MethodCalls     m_methodCallState = EMVLumo.MethodCalls.ListenEvent;
        /// <summary>
        /// Set by the idle status update and cleared after each prompt starts; Start waits for it
        /// at the end of every round.
        /// </summary>
        private bool                    m_HasReceivedIdle = false;
        private bool                    m_transactionAborted = false;
        /// <summary>
        /// Collects the decoded reply text across data arrivals; it is cleared at the start of each
        /// round.
        /// </summary>
        private string                  m_MessageBuffer = "";
        private WinSocket               m_WS;
        /// <summary>
        /// Written by LumoOnGotInput; if it is still empty after the prompt, the round skips the
        /// request entirely.
        /// </summary>
        private string                  m_RFPNumber = "";
        /// <summary>
        /// Error text shown on the terminal. It stays "" when the reply was "0" or no text was
        /// parsed, and then the five-second display is skipped.
        /// </summary>
        private string                  m_LastResult = "";

        /// <summary>
        /// Errors go to the storage if one was given; otherwise they go to Debugging.BreakHere,
        /// marked as not handled.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage)
        {
            if (m_Storage != null)
                m_Storage.ReceiveError(typeof(FineDining).Name, functionName, errorMessage);
            else
                Debugging.BreakHere(typeof(FineDining).Name, functionName, "[Event not handled] " + errorMessage);
        }

        public FineDining(ref DataStorage Storage, ref EMVLumo LumoAPI, int tcpport, ref TxtLogger txtLogger)
        {
            m_Lumo = LumoAPI;
            m_Storage = Storage;
            m_TxtLogger = txtLogger;

            // The socket is used only as a client here: it connects to the loopback address on
            // tcpport, so whatever answers GetRFP must listen on the same machine.
            m_WS = new WinSocket();
            m_WS.RemoteIP = System.Net.IPAddress.Loopback.ToString();
            m_WS.RemotePort = tcpport;
        }


        private void WaitTerminalToBeReady()
        {
            // Polls every 10 ms with no timeout; DoEvents keeps window messages processed while
            // this thread waits.
            while (m_Lumo.TerminalState != EMVLumo.TerminalStates.Ready)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Terminal is ready");
        }

        private void WaitTerminalSendIdle()
        {
            // Polls the same way with no timeout, and returns at once if the idle flag is already
            // true.
            while (!m_HasReceivedIdle)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Terminal is idle");
        }

        private bool WaitTransactionEndOrAborted()
        {
            // Returns true once the terminal's last method call is anything other than
            // TransactionOnGoing, checked every 100 ms. A cancelled input is only logged and its
            // flag cleared; the loop keeps waiting for the state to change. If the state already
            // differs on entry, the loop body never runs.
            m_methodCallState = m_Lumo.GetLastMethodCall();
            while (m_methodCallState == EMVLumo.MethodCalls.TransactionOnGoing)
            {
                if (m_transactionAborted)
                {
                    m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Transaction cancelled");
                    m_transactionAborted = false;
                }
                Application.DoEvents();
                Thread.Sleep(100);
                m_methodCallState = m_Lumo.GetLastMethodCall();
            }
            m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Transaction completed");
            return true;
        }

        private void WaitRFPNumberFromTerminal()
        {
            bool result = true;
            m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Screen cleared");

            result = m_Lumo.GetNumberInput(5, 35, 0, 35, 0, false);
            // If the prompt can't be started, the method returns at once: the idle flag is not
            // cleared, and m_RFPNumber keeps its current value.
            if (!result) return;
            // Cleared only after the prompt has started, so the idle status sent later in this
            // round is the one WaitTerminalSendIdle waits for.
            m_HasReceivedIdle = false;

            m_methodCallState = m_Lumo.GetLastMethodCall();
            // The entered number arrives through LumoOnGotInput; this loop only waits until the
            // terminal leaves the GetNumberInput call.
            while (m_methodCallState == EMVLumo.MethodCalls.GetNumberInput)
            {
                Application.DoEvents();
                Thread.Sleep(100);
                m_methodCallState = m_Lumo.GetLastMethodCall();
            }
        }

        /// <summary>
        /// Sends a text to terminal for display
        /// </summary>
        /// <param name="text">XML formatted text</param>
        /// <remarks>Will wait for "DoDisplay" to finish</remarks>
        private void SendDoDisplay(string text)
        {
            // The flag is raised before DoDisplay is called. An EndDoDisplay status that arrives
            // during the call therefore clears it, instead of being overwritten afterwards. The
            // wait below has no timeout.
            m_waitingForDoDisplay = true;
            m_Lumo.DoDisplay(text);

            while (m_waitingForDoDisplay )
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        private void ResetValues()
        {
            // m_RFPNumber is not cleared here; the input handler sets it during the prompt.
            m_LastResult = "";
            m_MessageBuffer = "";
        }

        public void Start()
        {
            m_Running = true;

            // Handlers are attached on each call to Start and are never detached when it returns.
            InitEvents();
            InitPaymentEvents();

            WaitTerminalToBeReady();

            while (m_Running)
            {
                ResetValues();

                WaitRFPNumberFromTerminal();

                if (m_RFPNumber != "")
                {
                    m_TxtLogger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.FILE, "Got RFP: (" + m_RFPNumber + ")");

                    string terminalId = "";
                    // The serial number becomes the TerminalId attribute of the request.
                    terminalId = m_Lumo.GetTerminalSerialNumber();

                    SendDoDisplay(@"<DoDisplay><Clear>true</Clear><Active>False</Active><RowText><Row>1</Row><Inverse>false</Inverse><Alignment>Center</Alignment><Text>Processing...</Text></RowText></DoDisplay>");

                    // True only when the reply's closing tag arrived within the five-second
                    // budget.
                    if (SendRFPToOscar(m_RFPNumber, terminalId))
                    {
                        // Cleared after a completed exchange, and after a failed one below, so it is
                        // never sent again without new input.
                        m_RFPNumber = "";

                        // True only for a reply of exactly "0", which ProcessMessage turns into an
                        // empty m_LastResult.
                        if (ProcessMessage())
                        {
                            m_methodCallState = m_Lumo.GetLastMethodCall();
                            bool waitLogged = false;
                            TimeOuts startTimeOut = new TimeOuts(30 * 1000);

                            // Waits up to 30 seconds, pumping events, until the terminal begins
                            // posting or starts the transaction started by the reply.
                            while (m_methodCallState != EMVLumo.MethodCalls.BeginPosting && m_methodCallState != EMVLumo.MethodCalls.TransactionOnGoing && !startTimeOut.HasTimedOut())
                            {
                                if (!waitLogged)
                                {
                                    m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Lumo current methodcall " + m_methodCallState + ", waiting for TransactionOnGoing");
                                    waitLogged = true;
                                }
                                Application.DoEvents();
                                Thread.Sleep(50);
                                m_methodCallState = m_Lumo.GetLastMethodCall();
                            }

                            // This line is also reached when the 30 seconds run out; in that case
                            // WaitTransactionEndOrAborted returns at once unless the state has
                            // since become TransactionOnGoing.
                            m_TxtLogger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.FILE, "Lumo in TransactionOnGoing");

                            WaitTransactionEndOrAborted();
                        }
                        else
                        {
                            m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.FILE, "Got failed response from oscar: (" + m_LastResult + ")");
                        }
                    }
                    else
                    {
                        m_RFPNumber = "";
                        m_LastResult = "Failed to connect oscar";
                        m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.FILE, "Failed to connect oscar");
                    }

                    // Non-empty after a non-zero reply or a failed connection. The text is shown
                    // for five seconds while events keep being pumped, and then the round ends.
                    if (m_LastResult != "")
                    {
                        SendDoDisplay(@"<DoDisplay><Clear>true</Clear><Active>False</Active><RowText><Row>1</Row><Inverse>false</Inverse><Alignment>Center</Alignment><Text>" + m_LastResult + @"</Text></RowText></DoDisplay>");
                        TimeOuts timeOut = new TimeOuts(5 * 1000);
                        while (!timeOut.HasTimedOut())
                        {
                            Application.DoEvents();
                            Thread.Sleep(100);
                        }
                    }
                }

                // Every round, whether or not a number was entered, ends by waiting for the
                // terminal's idle status.
                WaitTerminalSendIdle();
            }
        }

        private void InitEvents()
        {
            m_WS.OnDataArrival += new WinSocket.OnDataArrivalEventHandler(ws_DataArrival);
            m_WS.OnConnect += new WinSocket.OnConnectEventHandler(ws_Connected);
            m_WS.OnSendComplete += new WinSocket.OnSendCompleteEventHandler(ws_SendComplete);
        }

        private void InitPaymentEvents()
        {
            m_Lumo.OnStatusUpdateReceived += new fi.zenleren.EMVLumoEvents.StatusUpdateEventHandler(this.LumoStatusUpdateReceived);
            m_Lumo.OnGotInput += new fi.zenleren.EMVLumoEvents.GotInputHandler(this.LumoOnGotInput);
        }

        private void RemovePaymentEvents()
        {
            m_Lumo.OnStatusUpdateReceived -= new fi.zenleren.EMVLumoEvents.StatusUpdateEventHandler(this.LumoStatusUpdateReceived);
            m_Lumo.OnGotInput -= new fi.zenleren.EMVLumoEvents.GotInputHandler(this.LumoOnGotInput);
        }

        /// <summary>
        /// Only three status codes are handled: idle, end of display and cancelled input. Each sets
        /// a flag that a wait loop polls; all other codes are ignored.
        /// </summary>
        public void LumoStatusUpdateReceived(int StatusCode, string StatusInfo)
        {
            switch (StatusCode)
            {
                case (int)EMVLumo.StatusUpdateStatusCodes.SU_EVT_IDL: m_HasReceivedIdle = true; break;
                case (int)EMVLumo.StatusUpdateStatusCodes.SU_EVT_EndDoDisplay: m_waitingForDoDisplay = false; break;
                case (int)EMVLumo.StatusUpdateStatusCodes.SU_ERR_GetInputCancelled: m_transactionAborted = true; break;
            }
        }

        public void LumoOnGotInput(string Result)
        {
            m_RFPNumber = Result;
        }

        private void ws_SendComplete(int bytesSent)
        {
            // The byte count is ignored; only completion is signalled.
            m_SendCompleteEvent.Set();
        }

        private void ws_Connected()
        {
            m_ConnectedHandle.Set();
        }

        private void ws_DataArrival(int bytesReceived)
        {
            // Runs once per received chunk of at most 1024 bytes. Each chunk is decoded with code
            // page 28605, or with ASCII if that encoding can't be obtained, and appended, so a
            // reply split across chunks is joined back together. The match below leaves out the
            // final '>' of the end tag.
            byte[] received = new byte[bytesReceived];
            Encoding enc;
            try
            {
                enc = Encoding.GetEncoding(28605);
            }
            catch
            {
                enc = Encoding.ASCII;
            }

            // Copies from the socket's shared buffer, which is refilled only after this handler
            // returns.
            m_WS.GetData(ref received, bytesReceived);
            m_MessageBuffer += enc.GetString(received, 0, bytesReceived);
            if (m_MessageBuffer.IndexOf("</SetRFPError") != -1)
            {
                m_GotMessageEvent.Set();
            }
        }

        private bool ProcessMessage()
        {
            int startPos = 0;
            bool succeeded = true;

            // Remove all control chars
            for (int i = 0; i < m_MessageBuffer.Length; i++)
            {
                // Every character at or below 0x1F is removed, and i steps back so the character
                // that shifts into position i is checked too. For example,
                // "<SetRFPError>\r\n0</SetRFPError>" becomes "<SetRFPError>0</SetRFPError>".
                if (m_MessageBuffer[i] <= 0x1F)
                {
                    m_MessageBuffer = m_MessageBuffer.Remove(i, 1);
                    i--;
                }
            }
            m_MessageBuffer = m_MessageBuffer.Trim();
            int endPos = m_MessageBuffer.IndexOf("</SetRFPError>");

            if (endPos != -1)
            {
                // The text between the tags is found by skipping the 13 characters of
                // "<SetRFPError>". For "<SetRFPError>0</SetRFPError>", startPos is 0 and endPos is
                // 14, which gives Substring(13, 1) = "0".
                startPos = m_MessageBuffer.IndexOf("<SetRFPError>");
                if (startPos == -1)
                {
                    m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.FILE, "<SetRFPError> not found");
                    OnErrors("ProcessMessage(A)", "string \"<SetRFPError>\" not found");
                    // This is the only path that clears the buffer after parsing.
                    m_MessageBuffer = "";
                    succeeded = false;
                }
                else
                {
                    // Get object
                    m_LastResult = m_MessageBuffer.Substring(startPos + 13, endPos - startPos - 13);
                    m_TxtLogger.Log(TxtLogger.LogLevel.Debug, TxtLogger.LogType.FILE, "Oscar responded: " + m_LastResult);

                    // "0" means success and is blanked so that nothing is displayed; any other
                    // text remains as the error that Start shows.
                    if (m_LastResult == "0")
                        m_LastResult = "";
                    else
                        succeeded = false;
                }
            }
            else
            {
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.FILE, "</SetRFPError> not found");
                OnErrors("ProcessMessage(B)", "string \"</SetRFPError>\" not found");
                succeeded = false;
            }

            return succeeded;
        }

        private bool SendRFPToOscar(string RFP, string terminalId)
        {
            bool succeeded = false;
            // For example, terminal "123" and number "4567" give <GetRFP
            // TerminalId="123">4567</GetRFP>.
            string request = @"<GetRFP TerminalId=" + '"' + terminalId + '"' + ">" + RFP + "</GetRFP>";

            // A single 5000 ms deadline is shared by the connect, send and reply waits, and each
            // waits only for the time left. If connecting takes 1200 ms, the send and reply waits
            // share the remaining 3800 ms. A step reached after the deadline fails without
            // waiting.
            int timeOut = Environment.TickCount + 5000;
            Encoding enc;
            try
            {
                enc = Encoding.GetEncoding(28605);
            }
            catch
            {
                enc = Encoding.ASCII;
            }

            // A signal left from an earlier request that timed out must not end these waits.
            m_ConnectedHandle.Reset();
            m_SendCompleteEvent.Reset();
            m_GotMessageEvent.Reset();
            // Connect returns immediately; ws_Connected signals once the connection completes.
            m_WS.Connect();
            // Dont know if Environment.TickCount can wrap (rollover) so I want avoid it
            if (timeOut > Environment.TickCount)
            {
                succeeded = m_ConnectedHandle.WaitOne(timeOut - Environment.TickCount, true);
            }
            else
            {
                succeeded = false;
            }
            if (succeeded)
            {
                // SendData sends only on a connected socket; otherwise no completion event comes
                // and the wait below times out.
                m_WS.SendData(enc.GetBytes(request));
                if (timeOut > Environment.TickCount)
                {
                    succeeded = m_SendCompleteEvent.WaitOne(timeOut - Environment.TickCount, true);
                }
                else
                {
                    succeeded = false;
                }
                if (succeeded)
                {
                    if (timeOut > Environment.TickCount)
                    {
                        succeeded = m_GotMessageEvent.WaitOne(timeOut - Environment.TickCount, true);
                    }
                    else
                    {
                        succeeded = false;
                    }
                }
            }
            // The socket is closed on every path. Any reply text stays in m_MessageBuffer for
            // ProcessMessage.
            m_WS.Close();

            return succeeded;
        }

        public void Stop()
        {
            // Checked only at the top of Start's loop, so the current round, including its idle
            // wait, finishes first.
            m_Running = false;
        }
    }
}
