/*
 * Tests FineDining's pay-at-table loop against a TcpAgent set up for DoPayComm, and the WinSocket
 * listener. FineDining runs on a background thread with the agent's storage, EMVLumo and logger
 * and an RFP port. Each test watches the terminal's GetNumberInput requests to see the loop ask
 * again, then calls Stop. One test runs restaurant.py under python3 with the argument 4711=1500
 * and reads its standard output. Another serves a bare TcpListener that answers every request with
 * the same SetRFPError reply. The WinSocket test checks the error for a port already in use, and
 * that a second client replaces the first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using fi.zenleren;
using Xunit;

namespace LumoTests
{
    /// <summary>Pay at table: FineDining beside the DoPay server, with the restaurant stand-in (stubs/restaurant.py)
    /// on the RFP port.</summary>
    [Collection("Terminal agent")]
    public class FineDiningTests
    {
        /// <summary>
        /// Counts the GetNumberInput requests the terminal has received so far; rising counts show
        /// the loop asking again.
        /// </summary>
        static int NumberInputs(TerminalStandIn terminal) { return Array.FindAll(terminal.Requests, r => r == "GetNumberInput").Length; }

        [Fact]
        public void KeyedBillIsPaidThenUnknownBillShowsErrorAndLoopGoesOn()
        {
            using (TcpAgent agent = new TcpAgent(CommAPIType.DoPayComm))
            {
                int rfpPort = TcpAgent.FreePort();
                string oscarOut = "";
                Process oscar = Process.Start(new ProcessStartInfo("python3", string.Format("{0} --rfp-port {1} --dopay-port {2} 4711=1500",
                    TcpAgent.Stub("restaurant.py"), rfpPort, agent.Port)) { UseShellExecute = false, RedirectStandardOutput = true });
                // Output lines arrive on a reader thread and are appended under a lock on the
                // process object.
                oscar.OutputDataReceived += (s, e) => { lock (oscar) oscarOut += e.Data + "\n"; };
                oscar.BeginOutputReadLine();
                try
                {
                    // FineDining is started only after the script prints LISTENING.
                    TcpAgent.Until(() => oscarOut.Contains("LISTENING"));
                    // Every number input on the terminal now returns 4711.
                    agent.Terminal.KeyedDigits = "4711";
                    // The agent restarted against a terminal that keeps running: it opens the port again.
                    agent.Lumo.CloseConnection();
                    Assert.True(agent.Lumo.OpenConnection(), agent.Lumo.FailureInfo);
                    FineDining fd = new FineDining(ref agent.Storage, ref agent.Lumo, rfpPort, ref agent.Logger);
                    Thread t = new Thread(fd.Start);
                    t.IsBackground = true;
                    t.Start();
                    TcpAgent.Until(() => oscarOut.Contains("DOPAY 4711"));
                    Assert.Contains("DOPAY 4711 <EmvCard><DoPay>True</DoPay>", oscarOut);
                    Assert.Contains("<GetArchieve>4711</GetArchieve>", oscarOut);
                    // FineDining asks for the next bill; the same keys now name a bill the restaurant no longer holds
                    TcpAgent.Until(() => NumberInputs(agent.Terminal) == 2);
                    TcpAgent.Until(() => agent.Terminal.Displayed.Contains("Bill 4711 not found"));
                    // A third number input shows the loop carried on past the not-found message
                    // before the test stops it.
                    TcpAgent.Until(() => NumberInputs(agent.Terminal) == 3);
                    fd.Stop();
                }
                finally
                {
                    // Killed in finally, so the script does not outlive a failed assertion.
                    oscar.Kill();
                }
            }
        }

        [Fact]
        public void BillAcceptedButNeverPaidLoopGoesOn()
        {
            using (TcpAgent agent = new TcpAgent(CommAPIType.DoPayComm))
            {
                // A restaurant system that accepts every bill but never starts its payment.
                TcpListener oscar = new TcpListener(IPAddress.Loopback, 0);
                oscar.Start();
                Thread serve = new Thread(() =>
                {
                    try
                    {
                        while (true)
                            using (TcpClient c = oscar.AcceptTcpClient())
                            {
                                // Reads one request of up to 1024 bytes and sends the same reply
                                // whatever it held; the using closes each connection afterwards.
                                c.GetStream().Read(new byte[1024], 0, 1024);
                                byte[] reply = Encoding.ASCII.GetBytes("<SetRFPError>0</SetRFPError>");
                                c.GetStream().Write(reply, 0, reply.Length);
                            }
                    }
                    catch (Exception) { }
                });
                serve.IsBackground = true;
                serve.Start();
                FineDining fd = new FineDining(ref agent.Storage, ref agent.Lumo, ((IPEndPoint)oscar.LocalEndpoint).Port, ref agent.Logger);
                Thread t = new Thread(fd.Start);
                t.IsBackground = true;
                t.Start();
                // A second number input shows the loop went on after the accepted bill was never
                // paid.
                TcpAgent.Until(() => NumberInputs(agent.Terminal) == 2);
                fd.Stop();
                oscar.Stop();
            }
        }

        [Fact]
        public void WinSocketListenerOnAPortInUseAndASecondClient()
        {
            TcpListener busy = new TcpListener(IPAddress.Any, 0);
            busy.Start();
            WinSocket failed = new WinSocket();
            string error = null;
            // Listen reports the bind failure through OnError rather than throwing, and the
            // message names SocketException.
            failed.OnError += m => error = m;
            failed.LocalPort = ((IPEndPoint)busy.LocalEndpoint).Port;
            failed.Listen();
            Assert.Contains("SocketException", error);
            busy.Stop();

            WinSocket ws = new WinSocket();
            ws.LocalPort = TcpAgent.FreePort();
            // Each connection request is accepted on the same WinSocket.
            ws.OnConnectionRequest += s => ws.Accept(s);
            ws.Listen();
            using (TcpClient first = new TcpClient("127.0.0.1", ws.LocalPort))
            using (TcpClient second = new TcpClient("127.0.0.1", ws.LocalPort))
            {
                // The second client replaces the first, which is closed.
                first.ReceiveTimeout = 5000;
                // Read returning 0 means the other side closed the first client's connection.
                Assert.Equal(0, first.GetStream().Read(new byte[16], 0, 16));
                ws.SendData(new byte[] { 65 });
                second.ReceiveTimeout = 5000;
                // The single byte sent through ws arrives at the second client only.
                Assert.Equal(1, second.GetStream().Read(new byte[16], 0, 16));
            }
            ws.StopListen();
        }
    }
}
