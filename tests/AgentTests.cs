/*
 * Runs the agent executable under mono as a separate process and checks it from outside. Each test
 * gets its own temporary folder, which is passed as -DATAPATH and used as the working directory.
 * Settings are written into that folder through DataStorage before the start. The test then talks
 * to the agent over TCP, reads its console output, acts as its watchdog listener, or sends its
 * window an X11 close request. StartAgent keeps the one process a test starts, and Dispose kills
 * it if it is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using fi.zenleren;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>
    /// The agent (EMVLumoAgent.exe) as a user starts it: headless with the TCP service, and with its
    /// window, which loads stored settings from -DATAPATH and talks to a watchdog.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives a name that no other test uses, so settings never leak
        /// between tests; xUnit builds a new instance, and so a new folder, for each test.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by StartAgent and left null by tests that start no process, which Dispose allows
        /// for.
        /// </summary>
        private Process m_Agent;

        public AgentTests() { Directory.CreateDirectory(m_Folder); }

        public void Dispose()
        {
            // The wait, at most 5 s, lets the killed process end before its working folder is
            // deleted; errors are swallowed so cleanup cannot mask the test's own result.
            try { if (m_Agent != null && !m_Agent.HasExited) m_Agent.Kill(); m_Agent?.WaitForExit(5000); } catch (Exception) { }
            try { Directory.Delete(m_Folder, true); } catch (Exception) { }
        }

        /// <summary>A free port below the ephemeral ports (32768 up) that connections draw from.</summary>
        private static int FreePort()
        {
            // Tries random ports from 20000 to 32766, since Random.Next excludes its upper bound.
            // A port counts as free if a loopback listener can start on it; a SocketException
            // means it is taken, and another port is drawn.
            var random = new Random();
            while (true)
            {
                var l = new TcpListener(IPAddress.Loopback, random.Next(20000, 32767));
                try { l.Start(); l.Stop(); return ((IPEndPoint)l.LocalEndpoint).Port; }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// readOutput redirects standard output so a test can read m_Agent.StandardOutput;
        /// redirection requires UseShellExecute to be false. The exe path is quoted so that a path
        /// with spaces stays one argument.
        /// </summary>
        private void StartAgent(string args, bool readOutput = false)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EMVLumoAgent.exe");
            m_Agent = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" -DATAPATH:" + m_Folder + " " + args) { UseShellExecute = false, WorkingDirectory = m_Folder, RedirectStandardOutput = readOutput });
        }

        /// <summary>
        /// Retries every 100 ms while the agent is not yet listening. The exception is rethrown on
        /// failure number 201 (i == 200), so the wait is about 20 s.
        /// </summary>
        private static TcpClient Connect(int port)
        {
            for (int i = 0; ; i++)
            {
                try { return new TcpClient("127.0.0.1", port); }
                catch (SocketException) { if (i == 200) throw; Thread.Sleep(100); }
            }
        }

        [Fact]
        public void HeadlessAgentServesDoPayPurchase()
        {
            using (var terminal = new TerminalStandIn())
            {
                // DoPay's listener takes its port from the agent's storage (EMVLumo_OldTCP_ServerPort).
                int port = FreePort();
                // A port with no IP setting (the IP was read from the port's value).
                var storage = new DataStorage(m_Folder);
                storage.SaveSettingString("EMVLumo_OldTCP_ServerPort", port.ToString());
                StartAgent("-NOGUI -TCPTYPE:DOPAYCOMM -COMPORT:" + terminal.PortName + " -COMTYPE:30");
                using (var client = Connect(port))
                {
                    // A purchase that stalls fails the test after 60 s instead of hanging it.
                    client.ReceiveTimeout = 60000;
                    // Asks for a payment of 1250 cents with archive id A1.
                    byte[] request = Encoding.UTF8.GetBytes("<EmvCard><DoPay>1</DoPay><SetAmount>1250</SetAmount><SetArchieve>A1</SetArchieve></EmvCard>");
                    client.GetStream().Write(request, 0, request.Length);
                    // ReadToEnd returns only when the agent closes the connection, so the test
                    // needs the agent to close it after answering.
                    string answer = new StreamReader(client.GetStream(), Encoding.GetEncoding(28605)).ReadToEnd();
                    Assert.Contains("<DoPay>True</DoPay>", answer);
                    Assert.Contains("<GetArchieve>A1</GetArchieve>", answer);
                    // 1250 cents appear on the receipt as "12,50", with a decimal comma, followed
                    // by the currency.
                    Assert.Contains("12,50 " + TerminalStandIn.Currency, answer);
                }
            }
        }

        [Fact]
        public void TcpPortAboveAPortsRangeIsAnInvalidParameter()
        {
            // 99999 is above 65535, the highest TCP port, so the agent must reject the argument.
            StartAgent("-NOGUI -TCPPORT:99999", true);
            // Reading starts before the wait so that a full output pipe cannot block the agent
            // from exiting.
            var output = m_Agent.StandardOutput.ReadToEndAsync();
            // The agent must exit on its own within 10 s.
            Assert.True(m_Agent.WaitForExit(10000));
            Assert.Contains("Invalid parameter: -TCPPORT:99999", output.Result);
        }

        [Fact]
        public void LoadConfigurationReadsBackSavedSettings()
        {
            // Two LumoBase objects on the same folder: the first saves the settings, and the
            // second must return the same seven values.
            var saved = new LumoBase();
            saved.Init(m_Folder, false, 0);
            saved.TCPCommType = "DOPAYCOMM WITH RFP";
            saved.ServerPort = 40000;
            saved.ServerPortDoPay = 2024;
            saved.WatchdogPort = 4545;
            saved.AutoWatchdogConnect = true;
            saved.VikingTerminal = true;
            saved.APILanguage = "sv";
            saved.SaveConfiguration();

            var loaded = new LumoBase();
            loaded.Init(m_Folder, false, 0);
            // The values are compared only after Start, so the test depends on that call reading
            // them in.
            loaded.Start();
            // Comparing as two object arrays lets one assertion report every mismatching setting.
            Assert.Equal(new object[] { "DOPAYCOMM WITH RFP", 40000, 2024, 4545, true, true, "sv" },
                new object[] { loaded.TCPCommType, loaded.ServerPort, loaded.ServerPortDoPay, loaded.WatchdogPort, loaded.AutoWatchdogConnect, loaded.VikingTerminal, loaded.APILanguage });
        }

        [Fact]
        public void WindowAnswersWatchdogStatusRequests()
        {
            // The test plays the watchdog. The stored settings make the window connect to it and
            // start the XMLCOMM service on servicePort.
            int watchdogPort = FreePort(), servicePort = FreePort();
            var storage = new DataStorage(m_Folder);
            storage.SaveSettingString("EMVLumoAgent_AutoWatchdogConnect", "True");
            storage.SaveSettingString("EMVLumoAgent_WatchdogPort", watchdogPort.ToString());
            storage.SaveSettingString("EMVLumoAgent_StartTCP", "True");
            storage.SaveSettingString("EMVLumoAgent_CommType", "XMLCOMM");
            storage.SaveSettingString("EMVLumoAgent_ServerPort", servicePort.ToString());
            var watchdog = new TcpListener(IPAddress.Loopback, watchdogPort);
            watchdog.Start();
            // The listener is already started, so the agent's connection attempt finds a listening
            // port even before the accept is awaited.
            var accept = watchdog.AcceptTcpClientAsync();
            StartAgent("");
            Assert.True(accept.Wait(60000), "the window did not connect to the watchdog");
            using (var client = accept.Result)
            {
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                // Sends an empty element named after the status inside EMVLumo, ended by a NUL
                // byte. It reads the answer up to the next NUL (ReadByte gives 0) or the end of
                // the stream (-1). It then returns the signed StatusCode whose StatusInfo echoes
                // the same status name, and fails if there is none.
                Func<string, long> ask = status =>
                {
                    byte[] request = Encoding.UTF8.GetBytes("<EMVLumo><" + status + "/></EMVLumo>\0");
                    stream.Write(request, 0, request.Length);
                    var answer = new MemoryStream();
                    for (int b; (b = stream.ReadByte()) > 0; ) answer.WriteByte((byte)b);
                    Match m = Regex.Match(Encoding.UTF8.GetString(answer.ToArray()), "<StatusCode>(-?\\d+)</StatusCode><StatusInfo>" + status + "</StatusInfo>");
                    Assert.True(m.Success, status);
                    return long.Parse(m.Groups[1].Value);
                };
                // The IsAlive code is read as DateTime ticks and must fall within the last minute.
                Assert.InRange(new DateTime(ask("IsAlive")), DateTime.Now.AddMinutes(-1), DateTime.Now);
                Assert.True(ask("ThreadCount") > 1);
                // Only the answer's format is checked, inside ask.
                ask("HandleCount");
                Assert.InRange(ask("IdleMessageTime"), 0, 120000);
                // The TCP service started from the stored settings.
                Assert.Equal(1, ask("LumoAgentState"));
            }
            watchdog.Stop();
        }

        [Fact]
        public void WindowClosedWhileXmlCommRunsExitsCleanly()
        {
            // Connect succeeds only once the XMLCOMM service listens, so the window is closed
            // while that service runs.
            int servicePort = FreePort();
            var storage = new DataStorage(m_Folder);
            storage.SaveSettingString("EMVLumoAgent_StartTCP", "True");
            storage.SaveSettingString("EMVLumoAgent_CommType", "XMLCOMM");
            storage.SaveSettingString("EMVLumoAgent_ServerPort", servicePort.ToString());
            StartAgent("");
            Connect(servicePort).Close();
            Thread.Sleep(2000);
            // What a window manager sends when the user closes the window.
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children;
            int count;
            // children points to count window ids; they are read one pointer width apart.
            XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
            // The WM_DELETE_WINDOW atom travels as the message's first data long, in protocol.
            var close = new XClientMessageEvent { type = 33, format = 32, message_type = XInternAtom(display, "WM_PROTOCOLS", false), protocol = XInternAtom(display, "WM_DELETE_WINDOW", false) };
            for (int i = 0; i < count; i++)
            {
                IntPtr name;
                close.window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                // Windows whose name cannot be fetched (XFetchName returns 0) are skipped; only
                // the agent's titled windows get the close message.
                if (XFetchName(display, close.window, out name) != 0 && Marshal.PtrToStringAnsi(name).StartsWith("EMV.Lumo Agent"))
                {
                    XSendEvent(display, close.window, false, IntPtr.Zero, ref close);
                }
            }
            XCloseDisplay(display);
            // The process must end within 30 s with exit code 0.
            Assert.True(m_Agent.WaitForExit(30000), "the window did not end the process");
            Assert.Equal(0, m_Agent.ExitCode);
        }

        /// <summary>
        /// Sequential layout follows Xlib's client message header, with protocol as its first data
        /// long. Size = 192 reserves the whole event buffer that XSendEvent reads from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display, window, message_type;
            public int format;
            public IntPtr protocol;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
    }
}
