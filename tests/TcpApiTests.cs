/*
 * Runs EMVLumo behind EMVLumoTCP and talks to it as a POS over TCP, using both the XMLComm and the
 * DoPay API. TcpAgent is the class fixture: it starts a TerminalStandIn without start-up, opens
 * EMVLumo on it, runs the blocking StartListen on a background thread and waits until the port is
 * listening. XmlAgent and DoPayAgent pick the API. Pos frames XMLComm traffic as NUL-terminated
 * UTF-8 and keeps partial reads between calls, while the DoPay facts use raw one-shot connections.
 * The three test classes share the "Terminal agent" collection, so they run one after another, and
 * each fixture's state, such as a stored amount, carries over between the facts of its class.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using fi.zenleren;
using fi.zenleren.EMVLumoEvents;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>EMVLumo over the terminal stand-in, served by EMVLumoTCP as LumoBase.StartComm does it
    /// (StartListen never returns, so it gets a thread of its own).</summary>
    public class TcpAgent : IDisposable
    {
        /// <summary>
        /// false: the terminal sends no start-up when EMVLumo opens the port.
        /// </summary>
        public TerminalStandIn Terminal = new TerminalStandIn(false);
        public DataStorage Storage;
        public TxtLogger Logger;
        public EMVLumo Lumo;
        /// <summary>
        /// Chosen at field initialisation, before the constructor runs.
        /// </summary>
        public int Port = FreePort();
        EMVLumoTCP m_Comm = new EMVLumoTCP();

        public TcpAgent(CommAPIType type)
        {
            string dir = Path.Combine(Path.GetTempPath(), "lumo-tcp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Storage = new DataStorage(dir);
            // Storage, Lumo and Logger are public fields passed by ref, so EMVLumo and StartListen
            // share the same objects. Logger stays null.
            Lumo = new EMVLumo(ref Storage, ref Logger);
            Lumo.CommunicationPortname = Terminal.PortName;
            Lumo.TerminalDeviceType = EMVLumo.TerminalDeviceTypes.SagemML30;
            Assert.True(Lumo.OpenConnection(), Lumo.FailureInfo);
            Thread t = new Thread(() => m_Comm.StartListen(type, ref Storage, ref Lumo, Port, 200, ref Logger, false));
            // A background thread, because StartListen does not return and would otherwise keep
            // the process alive after the tests.
            t.IsBackground = true;
            t.Start();
            // The server binds on its thread; a probe connection would hold it (notes/03 S4), so look at the listeners.
            Until(() => Array.Exists(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(), e => e.Port == Port));
        }

        /// <summary>A file in the repository's stubs folder.</summary>
        public static string Stub(string name)
        {
            // Starts in the build output folder and climbs one directory per loop until stubs/name
            // exists.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", name))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs", name);
        }

        public static int FreePort()
        {
            // Port 0 makes the operating system pick a free port, which is read back once the
            // listener has started.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // Stopped at once so the caller can bind the port itself.
            l.Stop();
            return port;
        }

        /// <summary>Waits up to 60 s for a condition that another thread makes true.</summary>
        public static void Until(Func<bool> condition)
        {
            // Polls every 50 ms until the condition holds or 60 seconds pass.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition() && DateTime.Now < end) Thread.Sleep(50);
            // Checks once more, so a condition still false at the deadline fails the test.
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The listener stops first, then the terminal connection closes, then the terminal
            // processes are killed.
            m_Comm.StopListen();
            Lumo.CloseConnection();
            Terminal.Dispose();
        }
    }

    /// <summary>
    /// A parameterless constructor is what xUnit needs to create a class fixture.
    /// </summary>
    public class XmlAgent : TcpAgent { public XmlAgent() : base(CommAPIType.XMLComm) { } }
    public class DoPayAgent : TcpAgent { public DoPayAgent() : base(CommAPIType.DoPayComm) { } }

    /// <summary>A POS on XMLCOMM: NUL-ended UTF-8 documents both ways.</summary>
    class Pos : IDisposable
    {
        TcpClient m_Tcp;
        /// <summary>
        /// Holds decoded text received after the last returned NUL, for the next call to Next.
        /// </summary>
        string m_Buffer = "";

        /// <summary>
        /// Reads that wait longer than 60 s throw instead of blocking forever.
        /// </summary>
        public Pos(int port) { m_Tcp = new TcpClient("127.0.0.1", port); m_Tcp.ReceiveTimeout = 60000; }

        public void Send(string body)
        {
            // The trailing NUL marks where this document ends.
            byte[] b = Encoding.UTF8.GetBytes(body + "\0");
            m_Tcp.GetStream().Write(b, 0, b.Length);
        }

        /// <summary>The next message without its BOM, or null once the agent has closed.</summary>
        public string Next()
        {
            byte[] b = new byte[4096];
            // Keeps reading until at least one full NUL-ended message is buffered.
            while (m_Buffer.IndexOf('\0') < 0)
            {
                int n = m_Tcp.GetStream().Read(b, 0, b.Length);
                // A zero-byte read means the agent closed. Null is returned, and any unterminated
                // text is left unused.
                if (n == 0) return null;
                m_Buffer += Encoding.UTF8.GetString(b, 0, n);
            }
            int end = m_Buffer.IndexOf('\0');
            // For example, a buffer of "<A/>\0<B" returns "<A/>" and keeps "<B" for the next call.
            string msg = m_Buffer.Substring(0, end).TrimStart('\uFEFF');
            m_Buffer = m_Buffer.Substring(end + 1);
            return msg;
        }

        /// <summary>Sends one request on a connection of its own and returns the first answer (null for none).</summary>
        public static string Ask(int port, string body)
        {
            // Wraps the body in the EMVLumo root; disposing the Pos closes the connection after
            // one answer.
            using (Pos pos = new Pos(port)) { pos.Send("<EMVLumo>" + body + "</EMVLumo>"); return pos.Next(); }
        }

        public void Dispose() { m_Tcp.Close(); }
    }

    /// <summary>The transaction dialogs of two EMVLumos must not be open at once: these classes run one at a time.</summary>
    [CollectionDefinition("Terminal agent")] public class TerminalAgentCollection { }

    [Collection("Terminal agent")]
    public class TcpApiTests : IClassFixture<XmlAgent>
    {
        XmlAgent m_Agent;
        public TcpApiTests(XmlAgent agent) { m_Agent = agent; }

        [Fact]
        public void SetThenGetProperties()
        {
            int port = m_Agent.Port;
            // A Set request gets no message back; the agent closes and Next returns null.
            Assert.Null(Pos.Ask(port, "<SetAmount><Value>1500</Value></SetAmount>"));
            Assert.Contains("<GetAmount><Result>1500</Result></GetAmount>", Pos.Ask(port, "<GetAmount/>"));
            // S1: the customer-receipt flag answers with its own element
            Pos.Ask(port, "<SetMerchantInformationOnCustomerReceipt><Value>True</Value></SetMerchantInformationOnCustomerReceipt>");
            Assert.Contains("<GetMerchantInformationOnCustomerReceipt><Result>True</Result>", Pos.Ask(port, "<GetMerchantInformationOnCustomerReceipt/>"));
            // S7: the int amounts stored by SetMultiCurrencyAmount are answered, not InvalidRequest
            Pos.Ask(port, "<SetMultiCurrencyAmount><EUR>1500</EUR></SetMultiCurrencyAmount>");
            Assert.Contains("<Result><EUR>1500</EUR></Result>", Pos.Ask(port, "<GetMultiCurrencyAmount/>"));
        }

        [Fact]
        public void MalformedRequestGetsInvalidRequest()
        {
            using (Pos pos = new Pos(m_Agent.Port))
            {
                pos.Send("not xml");
                // The reply repeats the unparsed text after "Parser: ".
                Assert.Contains("<InvalidRequest><Message>Parser: not xml</Message></InvalidRequest>", pos.Next());
                pos.Send("<EMVLumo><Disconnect/></EMVLumo>");
                // After Disconnect the agent closes the connection, so Next returns null.
                Assert.Null(pos.Next());
            }
        }

        [Fact]
        public void PurchaseWithPinBypassAnsweredByPos()
        {
            int port = m_Agent.Port;
            Pos.Ask(port, "<SetMessagesInTransactionDialog><Value>False</Value></SetMessagesInTransactionDialog>");
            Pos.Ask(port, "<SetAmount><Value>1500</Value></SetAmount>");
            Pos.Ask(port, "<SetArchiveID><Value>X1</Value></SetArchiveID>");
            // Queued on the terminal before the transaction starts, so this transaction asks about
            // PIN bypass.
            m_Agent.Terminal.Ask(TerminalStandIn.Question.PinBypass);
            string all = "";
            using (Pos pos = new Pos(port))
            {
                pos.Send("<EMVLumo><StartTransaction/></EMVLumo>");
                // Collects every message until the agent closes, and answers the bypass request on
                // the same connection that is still open.
                for (string msg = pos.Next(); msg != null; msg = pos.Next())
                {
                    all += msg + "\n";
                    if (msg.Contains("<BypassPINRequest />"))
                        pos.Send("<EMVLumo><BypassPINRequest><BypassAccepted>True</BypassAccepted></BypassPINRequest></EMVLumo>");
                }
            }
            Assert.Contains("<StartTransaction><Result>True</Result>", all);
            Assert.Contains("<Sum>1500</Sum><ArchiveID>X1</ArchiveID>", all);
            Assert.Contains("<PrintTransactionReceipt><ReceiptType>0</ReceiptType>", all);
            // Both receipt types, 0 and 1, must have been sent.
            Assert.Contains("<PrintTransactionReceipt><ReceiptType>1</ReceiptType>", all);
            Assert.Contains("<TransactionFinished>", all);
            // "1" is the terminal's record that the bypass was accepted.
            Assert.Equal("1", m_Agent.Terminal.Answer(TerminalStandIn.Question.PinBypass));
        }

        [Fact]
        public void PosThatLeavesWithoutRequestIsClosed()
        {
            // Connects and closes without sending anything.
            new TcpClient("127.0.0.1", m_Agent.Port).Close();
            Thread.Sleep(1000);
            // Waits one second first. A socket on the server port still in CloseWait would mean
            // the agent never closed its side.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), c => c.LocalEndPoint.Port == m_Agent.Port && c.State == TcpState.CloseWait);
            // The agent still serves requests afterwards.
            Assert.Contains("<GetAmount>", Pos.Ask(m_Agent.Port, "<GetAmount/>"));
        }

        [Fact]
        public void PortInUseDoesNotSpinTheListenLoop()
        {
            // Holds a free port on all addresses, so StartListen cannot bind it.
            TcpListener busy = new TcpListener(IPAddress.Any, TcpAgent.FreePort());
            busy.Start();
            int errors = 0;
            EMVLumoTCP comm = new EMVLumoTCP();
            // Counts error reports from functions whose names start with "Listen". Interlocked is
            // used because the reports are raised on the listen thread.
            comm.HasErrorMessage += (c, f, m) => { if (f.StartsWith("Listen")) Interlocked.Increment(ref errors); };
            int port = ((IPEndPoint)busy.LocalEndpoint).Port;
            // A second EMVLumoTCP that shares the agent's storage, EMVLumo and logger fields.
            Thread t = new Thread(() => comm.StartListen(CommAPIType.XMLComm, ref m_Agent.Storage, ref m_Agent.Lumo, port, 200, ref m_Agent.Logger, false));
            t.IsBackground = true;
            t.Start();
            Thread.Sleep(1000);
            comm.StopListen();
            busy.Stop();
            // No Listen error reported within the second means the failed bind was not retried
            // over and over.
            Assert.Equal(0, errors);
        }

        [Fact]
        public void BatchAndLoadParametersEndWithTheConnectionClosed()
        {
            // In the default mode the socket is kept open until the terminal is idle again; an open one gets only keep-alives.
            foreach (string request in new[] { "<SendTransactionsBatch><BatchMethod>0</BatchMethod></SendTransactionsBatch>", "<LoadParameters/>" })
                using (Pos pos = new Pos(m_Agent.Port))
                {
                    pos.Send("<EMVLumo>" + request + "</EMVLumo>");
                    // Keep-alives can keep arriving, so reading stops after 30 s; a message still
                    // pending at that point fails the null check.
                    DateTime end = DateTime.Now.AddSeconds(30);
                    string msg = pos.Next();
                    while (msg != null && DateTime.Now < end) msg = pos.Next();
                    Assert.Null(msg);
                }
        }
    }

    /// <summary>The synchronous purchase on an agent of its own: an agent that freezes fails this class alone.</summary>
    [Collection("Terminal agent")]
    public class MakeTransactionTcpApiTests : IClassFixture<XmlAgent>
    {
        /// <summary>
        /// A fixture of its own, so this class gets a separate agent and terminal.
        /// </summary>
        XmlAgent m_Agent;
        public MakeTransactionTcpApiTests(XmlAgent agent) { m_Agent = agent; }

        [Fact]
        public void MakeTransactionWithPinBypassAnsweredByPos()
        {
            int port = m_Agent.Port;
            Pos.Ask(port, "<SetMessagesInTransactionDialog><Value>False</Value></SetMessagesInTransactionDialog>");
            Pos.Ask(port, "<SetAmount><Value>1500</Value></SetAmount>");
            m_Agent.Terminal.Ask(TerminalStandIn.Question.PinBypass);
            string all = "";
            DateTime end = DateTime.Now.AddSeconds(60);
            using (Pos pos = new Pos(port))
            {
                pos.Send("<EMVLumo><MakeTransaction><TransactionType>0</TransactionType></MakeTransaction></EMVLumo>");
                // a frozen agent sends nothing but its keep-alives: the deadline ends the wait
                for (string msg = pos.Next(); msg != null && DateTime.Now < end; msg = pos.Next())
                {
                    all += msg + "\n";
                    if (msg.Contains("<BypassPINRequest />"))
                        pos.Send("<EMVLumo><BypassPINRequest><BypassAccepted>True</BypassAccepted></BypassPINRequest></EMVLumo>");
                }
            }
            Assert.Contains("<MakeTransaction><Result>True</Result></MakeTransaction>", all);
            Assert.Equal("1", m_Agent.Terminal.Answer(TerminalStandIn.Question.PinBypass));
        }
    }

    /// <summary>A POS on DoPay: one request per connection, the answer in ISO-8859-15, then the agent closes.</summary>
    [Collection("Terminal agent")]
    public class DoPayTcpApiTests : IClassFixture<DoPayAgent>
    {
        DoPayAgent m_Agent;
        public DoPayTcpApiTests(DoPayAgent agent) { m_Agent = agent; }

        string DoPay(string request)
        {
            // DoPayCommTCP.Close, after an answer, drops a request that is already waiting (notes/03 5.2): a POS pauses.
            Thread.Sleep(1000);
            // The request is sent with no terminator, and CopyTo reads until the agent closes the
            // connection.
            using (TcpClient tcp = new TcpClient("127.0.0.1", m_Agent.Port))
            {
                // Allows up to 90 s for the agent to finish the request and close.
                tcp.ReceiveTimeout = 90000;
                byte[] b = Encoding.UTF8.GetBytes(request);
                tcp.GetStream().Write(b, 0, b.Length);
                MemoryStream answer = new MemoryStream();
                tcp.GetStream().CopyTo(answer);
                // Decodes the answer as ISO-8859-15, the encoding named in the class summary.
                return Encoding.GetEncoding(28605).GetString(answer.ToArray());
            }
        }

        [Fact]
        public void PurchaseThenLastReceipt()
        {
            string answer = DoPay("<EmvCard><DoPay>1</DoPay><SetAmount>1500</SetAmount><SetArchieve>A1</SetArchieve></EmvCard>");
            Assert.StartsWith("<EmvCard><DoPay>True</DoPay><GetInfo>", answer);
            // (?s) lets ".+" span the line breaks of the receipt, and "$" requires the answer to
            // end with the closing root.
            Assert.Matches("(?s)<GetArchieve>A1</GetArchieve><Signature>.+</Signature><GetReceipt>.+</GetReceipt></EmvCard>$", answer);
            string copy = DoPay("<EmvCard><GetLastReceipt>1</GetLastReceipt></EmvCard>");
            // The customer copy must have content, while the merchant copy may be empty.
            Assert.Matches("(?s)^<EmvCard><Customer>.+</Customer><Merchant>.*</Merchant></EmvCard>$", copy);
        }

        [Fact]
        public void DeclinedPurchaseAnswersFalseWithReason()
        {
            string answer = DoPay("<EmvCard><DoPay>1</DoPay><SetAmount>" + TerminalStandIn.DeclinedAmount + "</SetAmount><SetArchieve>A2</SetArchieve></EmvCard>");
            // DeclinedAmount is the one amount the payment host declines.
            Assert.Matches("^<EmvCard><DoPay>False</DoPay><GetInfo>.+</GetInfo>", answer);
        }

        [Fact]
        public void MultiCurrencyPurchaseIsChargedInTheTerminalsCurrency()
        {
            // DoPay gives no "other" amount table. The price is 10,00 EUR or 5,00 SEK: the terminal charges its own currency.
            string answer = DoPay("<EmvCard><DoPay>1</DoPay><SetAmount CurrencyCode=\"978\">1000</SetAmount><AddAmount CurrencyCode=\"752\">500</AddAmount><SetArchieve>M1</SetArchieve></EmvCard>");
            Assert.StartsWith("<EmvCard><DoPay>True</DoPay>", answer);
            Assert.Contains("<GetCurrency>EUR</GetCurrency>", answer);
            // " +" allows any number of spaces after "TOTAL:"; 1000 cents prints as "10,00 EUR".
            Assert.Matches("(?s)<GetReceipt>.*TOTAL: +10,00 EUR.*</GetReceipt>", answer);
            Assert.Contains("5,00 SEK", answer);
        }

        [Fact]
        public void UnknownTypeOrBadAmountAnswersFalseAndServesOn()
        {
            // Counts the purchases the terminal received before the two bad requests.
            int purchases = Array.FindAll(m_Agent.Terminal.Requests, r => r == "MakeTransaction").Length;
            Assert.StartsWith("<EmvCard><DoPay>False</DoPay><GetInfo>", DoPay("<EmvCard><DoPay>5</DoPay><SetAmount>1500</SetAmount></EmvCard>"));
            // An amount with a decimal point is rejected.
            Assert.StartsWith("<EmvCard><DoPay>False</DoPay><GetInfo>", DoPay("<EmvCard><DoPay>1</DoPay><SetAmount>15.00</SetAmount></EmvCard>"));
            // An unchanged count shows neither rejected request reached the terminal.
            Assert.Equal(purchases, Array.FindAll(m_Agent.Terminal.Requests, r => r == "MakeTransaction").Length);
            // A valid purchase afterwards shows the agent still serves.
            Assert.StartsWith("<EmvCard><DoPay>True</DoPay>", DoPay("<EmvCard><DoPay>1</DoPay><SetAmount>1500</SetAmount></EmvCard>"));
        }

        [Fact]
        public void LoyaltyReadThatNeverEndsAnswersFalse()
        {
            // 600000 ms is ten minutes, so the loyalty card is never read while this request
            // waits.
            m_Agent.Terminal.BonusDelayMs = 600000;
            try
            {
                Assert.StartsWith("<EmvCard><DoPay>False</DoPay>", DoPay("<EmvCard><DoPay>7</DoPay></EmvCard>"));
            }
            finally
            {
                // Reset in finally because the terminal serves the other facts of this class.
                m_Agent.Terminal.BonusDelayMs = 0;
            }
        }

        [Fact]
        public void SettlementAnswersTrue()
        {
            // Exact equality: the settlement answer carries no other elements.
            Assert.Equal("<EmvCard><DoPay>True</DoPay></EmvCard>", DoPay("<EmvCard><DoPay>96</DoPay></EmvCard>"));
        }

        [Fact]
        public void MerchantInfoAfterBatch()
        {
            Assert.StartsWith("<EmvCard><DoPay>True</DoPay><Transmission>", DoPay("<EmvCard><DoPay>99</DoPay></EmvCard>"));
            string info = DoPay("<EmvCard><GetMerchantInfo>1</GetMerchantInfo></EmvCard>");
            // The merchant id must appear before the terminal id inside the Generic element.
            Assert.Matches("(?s)^<EmvCard><Generic>Merchant:" + TerminalStandIn.MerchantID + ".+Terminal:" + TerminalStandIn.TerminalID + ".*</Generic></EmvCard>$", info);
        }
    }
}
