/*
 * Drives an EMVLumo connected to a TerminalStandIn through the terminal's operations other than a
 * plain purchase, one xUnit fact each. xUnit builds a fresh instance per fact, so each fact gets
 * its own terminal processes, temporary storage folder and opened connection from the constructor,
 * and Dispose tears them down. Asynchronous results arrive as EMVLumo events: each handler copies
 * its values into test locals and then sets the shared m_Got event. Got() blocks on that event, so
 * asserts run only after the handler has written the locals.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using fi.zenleren.EMVLumoEvents;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>The terminal's other operations through EMVLumo over the terminal stand-in.</summary>
    public class OperationsTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the terminal is already running
        /// and PortName is known when the connection is opened.
        /// </summary>
        TerminalStandIn m_StandIn = new TerminalStandIn();
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which makes a folder unique to this
        /// instance so databases of separate facts never share files.
        /// </summary>
        string m_Dir = Path.Combine(Path.GetTempPath(), "OperationsTests" + Guid.NewGuid().ToString("N"));
        EMVLumo m_Lumo;
        /// <summary>
        /// Starts unset for every fact because each fact has its own instance; once set, it stays
        /// set.
        /// </summary>
        ManualResetEvent m_Got = new ManualResetEvent(false);

        public OperationsTests()
        {
            Directory.CreateDirectory(m_Dir);
            DataStorage storage = new DataStorage(m_Dir);
            TxtLogger logger = null;
            // EMVLumo takes storage and logger by ref, and the logger passed here is null.
            m_Lumo = new EMVLumo(ref storage, ref logger);
            m_Lumo.CommunicationPortname = m_StandIn.PortName;
            m_Lumo.TerminalDeviceType = EMVLumo.TerminalDeviceTypes.SagemML30;
            m_Lumo.MessagesInTransactionDialog = false;
            // FailureInfo is the assert message, so a failed open reports its reason instead of a
            // bare false.
            Assert.True(m_Lumo.OpenConnection(), m_Lumo.FailureInfo);
        }

        public void Dispose()
        {
            // The connection is closed before the terminal processes are killed. An IOException
            // from deleting the folder is swallowed so cleanup cannot fail a fact.
            m_Lumo.CloseConnection();
            m_StandIn.Dispose();
            try { Directory.Delete(m_Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Times out after 15000 ms with a message rather than hanging the run when no event
        /// arrives.
        /// </summary>
        void Got() { Assert.True(m_Got.WaitOne(15000), "no event from the terminal"); }

        [Fact]
        public void BonusCardIsReadAndItsBonusTransactionCompletes()
        {
            string pan = null, validity = null;
            int type = -1;
            // The event carries five values, but settlement and segment are not checked here. Set
            // comes last so all three locals are written before Got returns.
            m_Lumo.OnBonusInformationReaden += (p, t, settlement, segment, v) => { pan = p; type = t; validity = v; m_Got.Set(); };
            m_Lumo.PreBonusCardText = "";   // not DoDisplay XML: the text stays empty
            Assert.True(m_Lumo.ReadBonusInformation());
            Got();
            Assert.Equal(TerminalStandIn.LoyaltyPAN, pan);
            Assert.Equal(TerminalStandIn.LoyaltyType, type);
            Assert.Equal(TerminalStandIn.LoyaltyValidity, validity);
            // Feeds the values from the event back in with 1250 cents; the payment host declines
            // only DeclinedAmount, so this amount is approved.
            Assert.True(m_Lumo.CreateBonusTransaction(pan, type, 1250, validity));
        }

        [Fact]
        public void MagneticStripeReadGivesTrack2()
        {
            string track2 = null;
            m_Lumo.OnMgStripeReaden += t => { track2 = t; m_Got.Set(); };
            Assert.True(m_Lumo.ReadMagStripe());
            Got();
            Assert.Equal(TerminalStandIn.Track2, track2);
        }

        [Fact]
        public void NumberInputGivesTheKeyedDigits()
        {
            string input = null;
            // Set before the request so the terminal already holds the digits it keys when asked.
            m_StandIn.KeyedDigits = "4711";
            m_Lumo.OnGotInput += r => { input = r; m_Got.Set(); };
            Assert.True(m_Lumo.GetNumberInput(5, 35, 0, 35, 0, false));
            Got();
            Assert.Equal("4711", input);
            // After the input event has arrived, the last recorded method call is expected to be
            // ListenEvent.
            Assert.Equal(EMVLumo.MethodCalls.ListenEvent, m_Lumo.GetLastMethodCall());
        }

        [Fact]
        public void DisplayEndsWithEndDoDisplay()
        {
            // Status updates with any other code are ignored; only the end-of-display code
            // releases Got.
            m_Lumo.OnStatusUpdateReceived += (code, info) => { if (code == (int)EMVLumo.StatusUpdateStatusCodes.SU_EVT_EndDoDisplay) m_Got.Set(); };
            Assert.True(m_Lumo.DoDisplay("<DoDisplay><Clear>true</Clear><Active>False</Active><RowText><Row>1</Row><Inverse>false</Inverse><Alignment>Center</Alignment><Text>Processing...</Text></RowText></DoDisplay>"));
            Got();
            // Displayed joins the rows with "\n". Since Clear is true and only row 1 is written,
            // the whole display equals that one text.
            Assert.Equal("Processing...", m_StandIn.Displayed);
        }

        [Fact]
        public void SettlementGivesTheTransmissionReceipt()
        {
            string receipt = null;
            m_Lumo.OnPrintTransmissionReceipt += r => { receipt = r; m_Got.Set(); };
            Assert.True(m_Lumo.SendTransactionsBatch(EMVLumo.TransactionBatchMethods.SETTLEMENT));
            Got();
            // Only the transmission line is checked, not the whole receipt.
            Assert.Contains("TRANSMISSION 1", receipt);
        }

        [Fact]
        public void TransactionParametersAnswerGetTransactionParameters()
        {
            Hashtable data = null;
            m_Lumo.OnResponseToAPI += d => { data = d; m_Got.Set(); };
            Assert.True(m_Lumo.GetTransactionParameters());
            Got();
            // The answer is a Hashtable whose "MethodName" entry names the API call it answers.
            Assert.Equal("GetTransactionParameters", data["MethodName"]);
        }

        [Fact]
        public void ReceiptsOfAPurchaseAreFoundByItsArchiveId()
        {
            m_Lumo.Amount = 1250;
            m_Lumo.ArchiveID = "ARC4711";
            // A synchronous call: nothing waits on m_Got, and its return value is not checked.
            m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE);
            string receipts = m_Lumo.GetPreviousReceipts("ARC4711", true);
            Assert.Contains(TerminalStandIn.ReceiptHeader, receipts);
            // Splitting on "<Receipt>" yields one piece more than it has occurrences. For example,
            // "a<Receipt>b<Receipt>c" gives 3 pieces, so 3 - 1 = 2 receipts.
            Assert.Equal(2, receipts.Split(new[] { "<Receipt>" }, StringSplitOptions.None).Length - 1);
            // An archive id with no purchase gives an empty string, not null.
            Assert.Equal("", m_Lumo.GetPreviousReceipts("ARC0000", true));
        }

        [Fact]
        public void BluetoothSearchListsTheDevicesInRange()
        {
            string file = Path.Combine(m_Dir, "bluetooth.txt");
            // Tab-separated lines: an address, a name and, on the second line, a third field.
            File.WriteAllLines(file, new[] { "00:11:22:33:44:55\tPRINTER", "00:11:22:33:44:66\tSCANNER\t0000" });
            // A process-wide environment variable that points at the device list file.
            Environment.SetEnvironmentVariable("LUMO_BLUETOOTH_DEVICES", file);
            Assert.Equal(2, m_Lumo.BluetoothGetDevicesInRange(10, true, true));
            // Entries are keyed by address, and each value holds "address,name;" for that device.
            Assert.Equal("00:11:22:33:44:55,PRINTER;", m_Lumo.BluetoothDevicesInRange["00:11:22:33:44:55"]);
        }
    }
}
