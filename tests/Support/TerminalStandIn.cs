using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// The tests share one display and modal transaction dialogs: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LumoTests
{
    /// <summary>
    /// Starts stubs/payment_host.py and stubs/sagem_terminal.py (the Sagem terminal on a pty) and
    /// talks to the terminal's control port. The terminal sends its start-up (ContinueStartUp) about
    /// a second after the port is opened. Values below are what the stand-ins hold and print.
    /// </summary>
    public sealed class TerminalStandIn : IDisposable
    {
        /// <summary>Amount (cents) the payment host declines; every other purchase is approved.</summary>
        public const int DeclinedAmount = 6660;
        /// <summary>The payment card the terminal reads, its masked form (receipts) and name.</summary>
        public const string CardPAN = "4920180000001234", MaskedPAN = "492018******1234", CardName = "TESTCARD DEBIT";
        /// <summary>Track 2 returned by ReadMagneticStripe.</summary>
        public const string Track2 = "4920180000001234=28121010000012300000";
        /// <summary>The loyalty card returned by ReadBonusInformation (type, settlement, segment, validity YYMM).</summary>
        public const string LoyaltyPAN = "6046420000005678", LoyaltySettlement = "STL01", LoyaltySegment = "GOLD", LoyaltyValidity = "2812";
        public const int LoyaltyType = 2;
        /// <summary>PIN the fleet card accepts (the keyed digits are compared with it).</summary>
        public const string FleetPIN = "1234";
        /// <summary>Terminal properties: serial number, version, model, merchant, POS and terminal id.</summary>
        public const string SerialNumber = "SN20180001", Version = "1.02", Model = "ML30", MerchantID = "MID4711", POSID = "POS1", TerminalID = "TID0815";
        /// <summary>Receipt texts: header line (merchant copy), result lines, currency; amounts print as "12,50 EUR".</summary>
        public const string ReceiptHeader = "STAND-IN SHOP", Approved = "APPROVED", Declined = "DECLINED", Currency = "EUR";

        /// <summary>Questions the terminal puts in the next transaction (in this order).</summary>
        public enum Question { CardPresent, VisualIdentification, HotCard, Refund, PinBypass, ManualAuthorization }

        Process m_Host, m_Terminal;
        string m_InfoFile;
        int m_ControlPort;

        /// <summary>The pty path for SerialPort / CommunicationPortname / -COMPORT:.</summary>
        public string PortName { get; private set; }
        /// <summary>TCP port of the payment host on 127.0.0.1.</summary>
        public int HostPort { get; private set; }

        /// <param name="startUp">false: the terminal sends no start-up when the port is opened (as if it were already running).</param>
        public TerminalStandIn(bool startUp = true)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "sagem_terminal.py"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            stubs = Path.Combine(stubs, "stubs");
            m_InfoFile = Path.GetTempFileName();
            File.Delete(m_InfoFile);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            HostPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            m_Host = Run(Path.Combine(stubs, "payment_host.py"), HostPort + " " + DeclinedAmount);
            m_Terminal = Run(Path.Combine(stubs, "sagem_terminal.py"), m_InfoFile + " " + HostPort + (startUp ? "" : " --no-startup"));
            for (int i = 0; i < 100 && (PortName == null || !HostUp()); i++)
            {
                Thread.Sleep(100);
                string[] info = File.Exists(m_InfoFile) ? File.ReadAllLines(m_InfoFile) : new string[0];
                if (info.Length >= 2) { PortName = info[0]; m_ControlPort = int.Parse(info[1]); }
            }
            if (PortName == null) throw new InvalidOperationException("terminal stand-in did not start");
        }

        static Process Run(string script, string args)
        {
            var psi = new ProcessStartInfo("python3", "-u \"" + script + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            return Process.Start(psi);
        }

        bool HostUp()
        {
            try { using (new TcpClient("127.0.0.1", HostPort)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>One control command (see the top of stubs/sagem_terminal.py); returns its reply line.</summary>
        public string Control(string command)
        {
            using (var c = new TcpClient("127.0.0.1", m_ControlPort))
            using (var s = c.GetStream())
            {
                byte[] b = Encoding.UTF8.GetBytes(command + "\n");
                s.Write(b, 0, b.Length);
                return Regex.Unescape(new StreamReader(s, Encoding.UTF8).ReadLine() ?? "");
            }
        }
        /// <summary>A value the terminal holds, e.g. "hostreply" (the payment host's last answer) or "state".</summary>
        public string Get(string key) { return Control("get " + key); }
        public void Set(string key, string value) { Control("set " + key + " " + value); }

        /// <summary>Makes the terminal put this question in the next transaction.</summary>
        public void Ask(Question q) { Control("ask " + q); }
        /// <summary>The host's answer: "1"/"0" (refund: "accepted,full", manual authorization: the code; "" = none yet).</summary>
        public string Answer(Question q) { return Get("answer." + q); }
        /// <summary>Digits the terminal keys for number and amount input (and the fleet card PIN).</summary>
        public string KeyedDigits { get { return Get("keys"); } set { Set("keys", value); } }
        /// <summary>Rows the display shows, in row order, joined by "\n" (a DoDisplay that does not clear keeps the other rows).</summary>
        public string Displayed { get { return Get("display"); } }
        /// <summary>Text of the last DoPrint.</summary>
        public string Printed { get { return Get("printed"); } }
        /// <summary>Milliseconds the terminal waits for the card in a transaction (default 300): long enough lets a test cancel.</summary>
        public int CardDelayMs { set { Set("carddelay", value.ToString()); } }
        /// <summary>Milliseconds until the loyalty card of a ReadBonusInformation is read (default 0).</summary>
        public int BonusDelayMs { set { Set("bonusdelay", value.ToString()); } }
        /// <summary>Host commands the terminal received, in order (SagemCommands names).</summary>
        public string[] Requests { get { return Get("requests").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); } }
        /// <summary>Sends the start-up sequence now (ContinueStartUp, as after a reboot).</summary>
        public void StartUp() { Control("startup"); }

        public void Dispose()
        {
            foreach (var p in new[] { m_Terminal, m_Host })
                try { if (!p.HasExited) p.Kill(); p.WaitForExit(2000); } catch (Exception) { }
            File.Delete(m_InfoFile);
        }
    }
}
