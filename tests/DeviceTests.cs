/*
 * Exercises the Sagem device class directly over a TerminalStandIn's serial port, with no EMVLumo
 * in between. The constructor opens the port at 9600 baud and answers MsgContinueStartup with
 * ContinueStartUp. It then blocks until InformationState, so every test starts with a ready
 * terminal. Receipts and transaction states go into lists under locks. The Complete state records
 * the result and sets m_Done, which the tests wait on. Purchase starts a transaction with fixed
 * settings and varies only the amount. The tests check host replies, receipts, errors reported
 * from a throwing receipt handler, cancel, and disposal of a port that was never opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using fi.zenleren.EMVLumoAPI;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>Sagem over the terminal stand-in's pty, built and started as its owner does.</summary>
    public class DeviceTests : IDisposable
    {
        TerminalStandIn m_StandIn = new TerminalStandIn();
        SerialPort m_Port;
        Sagem m_Sagem;
        string m_Dir = Path.Combine(Path.GetTempPath(), "DeviceTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// m_Ready is set by start-up; m_Done is set when the Complete state arrives, a cancelled
        /// transaction included.
        /// </summary>
        ManualResetEvent m_Ready = new ManualResetEvent(false), m_Done = new ManualResetEvent(false);
        List<string> m_Receipts = new List<string>();
        List<byte> m_States = new List<byte>();
        /// <summary>
        /// Stays -1 until the Complete state copies the result in.
        /// </summary>
        int m_Result = -1;

        public DeviceTests()
        {
            Directory.CreateDirectory(m_Dir);
            m_Port = new SerialPort(m_StandIn.PortName, 9600);
            m_Port.Open();
            DataStorage storage = new DataStorage(m_Dir);
            EldLogger logger = new EldLogger(ref storage);
            m_Sagem = new Sagem(ref m_Port, ref logger);
            // Errors are only written to the console here; the handler-failure test adds its own
            // collecting handler beside this one.
            m_Sagem.HasErrorMessage += (c, f, e) => Console.WriteLine(c + "." + f + ": " + e);
            m_Sagem.OnStatusUpdateReceived += (code, info) => { if (code == (int)StatusCode.MsgContinueStartup) m_Sagem.ContinueStartUp(); };
            m_Sagem.OnTerminalStateChanged += s => { if (s == (int)TerminalStates.InformationState) m_Ready.Set(); };
            m_Sagem.OnPrintTransactionReceipt += (type, text) => { lock (m_Receipts) m_Receipts.Add(type + ":" + text); };
            m_Sagem.OnTransactionStateChanged += (type, sum, archive, result, input, tvr, tsi, state, an, id, country, sync) =>
            {
                lock (m_States) m_States.Add(state);
                // Complete is the only state that releases the waiting test, and the result is
                // stored before m_Done is set, so the test reads it after the wait.
                if (state == (byte)TransactionStates.Complete) { m_Result = result; m_Done.Set(); }
            };
            Assert.True(m_Ready.WaitOne(20000), "no terminal information after start-up");
        }

        public void Dispose()
        {
            m_Sagem.Dispose();
            m_Port.Close();
            m_StandIn.Dispose();
            try { Directory.Delete(m_Dir, true); } catch (IOException) { }
        }

        bool Purchase(int amount)
        {
            ChangeableTexts ct = new ChangeableTexts();
            Hashtable ht = new Hashtable();
            // Transaction type 0 with empty text, zero and false flags, and
            // ReadBonusState.DontRead. A fresh ChangeableTexts and Hashtable are passed on each
            // call.
            return m_Sagem.StartTransaction(0, amount, "", 0, false, false, ReadBonusState.DontRead, false, false, false, ref ct, ref ht);
        }

        [Fact]
        public void PurchaseIsAuthorizedOnlineThroughTheHost()
        {
            Assert.True(Purchase(1250));
            Assert.True(m_Done.WaitOne(30000));
            Assert.Equal((int)AuthorizationResults.OnlineAuthorized, m_Result);
            Assert.Equal(m_Result, m_Sagem.TransactionResult);
            Assert.Contains("Framed_HTTP_Request", m_StandIn.Requests);
            Assert.StartsWith("RESULT=APPROVED", m_StandIn.Get("hostreply"));
            Assert.Equal(2, m_Receipts.Count);
            Assert.StartsWith("0:", m_Receipts[0]);
            Assert.Contains(TerminalStandIn.ReceiptHeader, m_Receipts[0]);
            Assert.StartsWith("1:", m_Receipts[1]);
            foreach (string r in m_Receipts)
            {
                Assert.Contains("12,50 " + TerminalStandIn.Currency, r);
                Assert.Contains(TerminalStandIn.Approved, r);
            }
        }

        [Fact]
        public void PurchaseOfTheDeclinedAmountIsDeclined()
        {
            Assert.True(Purchase(TerminalStandIn.DeclinedAmount));
            Assert.True(m_Done.WaitOne(30000));
            Assert.Equal((int)AuthorizationResults.AuthorizationFailed, m_Sagem.TransactionResult);
            Assert.StartsWith("RESULT=DECLINED", m_StandIn.Get("hostreply"));
            Assert.Equal(2, m_Receipts.Count);
            Assert.All(m_Receipts, r => Assert.Contains(TerminalStandIn.Declined, r));
        }

        [Fact]
        public void ReceiptHandlerFailureIsReportedAndTheTransactionStillEnds()
        {
            var errors = new List<string>();
            m_Sagem.HasErrorMessage += (c, f, e) => { lock (errors) errors.Add(f + ": " + e); };
            // A second receipt handler that throws. Its exception must come out through
            // HasErrorMessage, with ResponseParser as the function name, and the transaction must
            // still reach Complete with the online result.
            m_Sagem.OnPrintTransactionReceipt += (type, text) => { throw new IOException("printer out of paper"); };
            Assert.True(Purchase(1250));
            Assert.True(m_Done.WaitOne(30000));
            Assert.Equal((int)AuthorizationResults.OnlineAuthorized, m_Result);
            lock (errors) Assert.Contains("ResponseParser: printer out of paper", errors);
        }

        [Fact]
        public void PortGivenAfterConstructionIsDisposedCleanly()
        {
            // The Sagem is built with a null port and given one afterwards through CommPort. That
            // port is never opened, and Dispose must not throw.
            SerialPort none = null;
            DataStorage storage = new DataStorage(m_Dir);
            EldLogger logger = new EldLogger(ref storage);
            Sagem later = new Sagem(ref none, ref logger);
            later.CommPort = new SerialPort(m_StandIn.PortName, 9600);
            later.Dispose();
        }

        [Fact]
        public void CancelEndsTheRunningTransaction()
        {
            m_StandIn.CardDelayMs = 20000;
            Assert.True(Purchase(1250));
            // Waits up to ten seconds for Initiated, so the cancel reaches a transaction that has
            // started; the 20-second card delay keeps it from finishing first.
            for (int i = 0; i < 100 && !m_States.Contains((byte)TransactionStates.Initiated); i++) Thread.Sleep(100);
            Assert.True(m_Sagem.CancelTransaction());
            Assert.True(m_Done.WaitOne(10000));
            Assert.Contains((byte)TransactionStates.TransactionCancelled, m_States);
            Assert.Equal((int)AuthorizationResults.AuthorizationFailed, m_Sagem.TransactionResult);
            // A cancelled transaction ends with AuthorizationFailed and prints no receipts.
            Assert.Empty(m_Receipts);
        }
    }
}
