using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using fi.zenleren.EMVLumoAPI;
using fi.zenleren.EMVLumoEvents;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>EMVLumo connected to the terminal stand-in, recording its transaction events.</summary>
    public abstract class LumoOverStandIn : IDisposable
    {
        protected TerminalStandIn m_StandIn = new TerminalStandIn();
        protected EMVLumo m_Lumo;
        /// <summary>
        /// Entries are appended only through Add, which locks this list, because the handlers run
        /// when EMVLumo raises its events rather than on the test's own schedule.
        /// </summary>
        protected List<string> m_Events = new List<string>();
        protected DataStorage m_Storage;
        string m_Dir = Path.Combine(Path.GetTempPath(), "CoreTests" + Guid.NewGuid().ToString("N"));

        protected LumoOverStandIn(bool dialog)
        {
            Directory.CreateDirectory(m_Dir);
            m_Storage = new DataStorage(m_Dir);
            // A null logger is passed by reference, so the test gives EMVLumo no logger of its
            // own.
            TxtLogger logger = null;
            m_Lumo = new EMVLumo(ref m_Storage, ref logger);
            m_Lumo.CommunicationPortname = m_StandIn.PortName;
            m_Lumo.TerminalDeviceType = EMVLumo.TerminalDeviceTypes.SagemML30;
            // Only false is ever written here; with dialog true the property keeps the value
            // EMVLumo starts with.
            if (!dialog) m_Lumo.MessagesInTransactionDialog = false;
            m_Lumo.OnTransactionStateChanged += (type, sum, archive, result, input, tvr, tsi, state, an, id, country, sync) => Add("state " + (TransactionStates)state);
            m_Lumo.OnPrintTransactionReceipt += (type, text) => Add("receipt " + type);
            m_Lumo.OnTransactionFinished += (status, result, an) => Add("finished " + result);
            // FailureInfo becomes the assertion message, so a failed connect shows its reason.
            Assert.True(m_Lumo.OpenConnection(), m_Lumo.FailureInfo);
        }

        void Add(string e) { lock (m_Events) m_Events.Add(e); }

        public void Dispose()
        {
            m_Lumo.CloseConnection();
            m_StandIn.Dispose();
            try { Directory.Delete(m_Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>EMVLumo over the terminal stand-in, as the APIs drive it, with the dialog off.</summary>
    public class CoreTests : LumoOverStandIn
    {
        public CoreTests() : base(false) { }

        [Fact]
        public void PurchaseReturnsTrueWithReceiptsAndEvents()
        {
            string an = null;
            m_Lumo.OnTransactionFinished += (status, result, receiverAN) => an = receiverAN;
            m_Lumo.Amount = 1250;
            m_Lumo.ArchiveID = "AR0001";
            Assert.True(m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Assert.Equal((int)AuthorizationResults.OnlineAuthorized, m_Lumo.TransactionResult);
            Assert.Equal("0000000001", an);
            Assert.Equal(an, m_Lumo.TransactionReceiverAN);
            Assert.Equal("AR0001", m_Lumo.ArchiveID);
            Assert.Equal("", m_Lumo.FailureInfo);
            Assert.Contains(TerminalStandIn.ReceiptHeader, m_Lumo.ReceiptMerchant);
            Assert.Contains("12,50 EUR", m_Lumo.ReceiptCustomer);
            Assert.Equal(1, m_Storage.Transactions("AR0001").Rows.Count);
            // The exact order is asserted. Initiated, ReadingCardData and EnteringPIN come first,
            // then receipt type 0 before type 1, then Complete, and last the finish event carrying
            // the result code.
            Assert.Equal(new[] { "state Initiated", "state ReadingCardData", "state EnteringPIN", "receipt 0", "receipt 1",
                "state Complete", "finished " + (int)AuthorizationResults.OnlineAuthorized }, m_Events);
        }

        [Fact]
        public void DeclinedAmountReturnsFalseWithFailureInfo()
        {
            m_Lumo.Amount = TerminalStandIn.DeclinedAmount;
            Assert.False(m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Assert.NotEqual("", m_Lumo.FailureInfo);
            Assert.Contains(TerminalStandIn.Declined, m_Lumo.ReceiptCustomer);
        }

        [Fact]
        public void CancelledTransactionEnds()
        {
            ManualResetEvent finished = new ManualResetEvent(false);
            m_Lumo.OnTransactionFinished += (status, result, an) => finished.Set();
            m_StandIn.CardDelayMs = 5000;
            m_Lumo.Amount = 1000;
            Assert.True(m_Lumo.StartTransaction());
            Assert.Equal(EMVLumo.MethodCalls.TransactionOnGoing, m_Lumo.GetLastMethodCall());
            Thread.Sleep(500);
            Assert.True(m_Lumo.CancelTransaction());
            Assert.True(finished.WaitOne(10000));
            Assert.Contains("state TransactionCancelled", m_Events);
            Assert.NotEqual("", m_Lumo.FailureInfo);
            // Once the cancelled transaction has finished, the last method call is ListenEvent
            // again, no longer TransactionOnGoing.
            Assert.Equal(EMVLumo.MethodCalls.ListenEvent, m_Lumo.GetLastMethodCall());
        }

        [Fact]
        public void NoTerminalDoesNotConnect()
        {
            // A separate EMVLumo made with the parameterless constructor; the fixture's connected
            // m_Lumo is not used in this test.
            EMVLumo lumo = new EMVLumo();
            lumo.TerminalDeviceType = EMVLumo.TerminalDeviceTypes.NoTerminal;
            Assert.False(lumo.OpenConnection());
            Assert.Contains("NoTerminal", lumo.FailureInfo);
        }

        [Fact]
        public void PinBypassQuestionIsAnsweredByTheCaller()
        {
            bool asked = false;
            m_Lumo.OnBypassPINRequest += (ref bool accepted) => { asked = true; accepted = true; };
            m_StandIn.Ask(TerminalStandIn.Question.PinBypass);
            m_Lumo.Amount = 500;
            Assert.True(m_Lumo.MakeTransaction(EMVLumo.TransactionTypes.PURCHASE));
            Assert.True(asked);
            Assert.Equal("1", m_StandIn.Answer(TerminalStandIn.Question.PinBypass));
        }
    }
}
