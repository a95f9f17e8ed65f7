/*
 * Tests LumoAPI as a point-of-sale client of the EMVLumoAgent process. The agent runs under mono
 * with no GUI, an XMLCOMM TCP port and the TerminalStandIn's serial port. Start picks a free port,
 * launches the agent and retries Initialize until it connects, and each test kills the agent and
 * deletes its data folder in finally. The purchase test also checks long non-ASCII property
 * values, property reads from two threads at once, and a PIN bypass answered on the terminal. It
 * reads the receipt inside the finish handler and sends a batch. The other test checks that a
 * waiting MakeTransaction ends with an exception once the agent is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace LumoTests
{
    /// <summary>A POS's purchase through LumoAPI against the headless agent's XMLCOMM port.</summary>
    public class LumoApiTests
    {
        /// <summary>Starts the headless XMLCOMM agent on the terminal and returns a LumoAPI initialized on it.</summary>
        private static LumoAPI.LumoAPI Start(TerminalStandIn terminal, string folder, out Process agent)
        {
            // The port is taken below the ephemeral ports (32768 up) that connections draw from.
            int port = 20000;
            // Draws random ports from 20000 to 31999, binding and releasing a listener on each; a
            // SocketException means the port is taken, so another is drawn.
            for (var r = new Random(); ; )
                try { port = 20000 + r.Next(12000); var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); break; }
                catch (SocketException) { }
            // The executable path is quoted so a base directory with spaces stays one argument.
            agent = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EMVLumoAgent.exe")
                + "\" -DATAPATH:" + folder + " -NOGUI -TCPTYPE:XMLCOMM -TCPPORT:" + port + " -COMPORT:" + terminal.PortName + " -COMTYPE:30") { UseShellExecute = false });
            LumoAPI.LumoAPI api;
            // A fresh LumoAPI is made for each attempt; up to 300 tries 100 ms apart give the
            // agent about 30 seconds to start listening.
            for (int i = 0; !(api = new LumoAPI.LumoAPI()).Initialize("127.0.0.1", port, false); i++)
            {
                Assert.True(i < 300, "the agent does not listen");
                Thread.Sleep(100);
            }
            return api;
        }

        [Fact]
        public void PurchaseThroughTheAgent()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lumoapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Process agent = null;
            using (var terminal = new TerminalStandIn())
            {
                try
                {
                    LumoAPI.LumoAPI api = Start(terminal, folder, out agent);
                    var amounts = new List<int>();
                    var finished = new ManualResetEvent(false);
                    api.OnTransactionStateChanged += (type, sum, archiveID, result, input, tvr, tsi, state, an, id, country, sync) => { lock (amounts) amounts.Add(sum); };
                    // Accepts any bypass question raised to this client; the terminal's recorded
                    // answer is checked after the purchase.
                    api.OnBypassPINRequest += (ref bool accepted) => accepted = true;
                    // A handler may read the receipt: its reply is handled while the handler waits.
                    string customer = null;
                    api.OnTransactionFinished += (status, result, an) => { customer = api.ReceiptCustomer; finished.Set(); };
                    Assert.True(api.Connect());
                    // Replies over 1 KB come whole when a read ends inside a two-byte character.
                    foreach (string id in new[] { new string('ä', 600), "x" + new string('ä', 600) })
                    {
                        api.ArchiveID = id;
                        Assert.Equal(id, api.ArchiveID);
                    }
                    // Two threads reading at once each get their own property's value.
                    for (int i = 0; i < 20; i++)
                    {
                        api.Amount = 1000 + i;
                        api.ArchiveID = "R" + i;
                        int amount = 0;
                        // The reader thread asks for Amount while this thread asks for ArchiveID,
                        // so the two replies must not be swapped.
                        var reader = new Thread(() => amount = api.Amount);
                        reader.Start();
                        Assert.Equal("R" + i, api.ArchiveID);
                        reader.Join();
                        Assert.Equal(1000 + i, amount);
                    }
                    terminal.Ask(TerminalStandIn.Question.PinBypass);
                    api.Amount = 1250;
                    Assert.Equal(1250, api.Amount);
                    api.ArchiveID = "POS1-1";
                    Assert.True(api.StartTransaction());
                    // Allows up to 60 seconds for the purchase to finish and the handler to read
                    // the customer receipt.
                    Assert.True(finished.WaitOne(60000), "no TransactionFinished");
                    Assert.Equal((int)fi.zenleren.EMVLumoAPI.AuthorizationResults.OnlineAuthorized, api.TransactionResult);
                    Assert.Contains(TerminalStandIn.ReceiptHeader, api.ReceiptMerchant);
                    Assert.Contains("12,50 " + TerminalStandIn.Currency, customer);
                    lock (amounts) Assert.Contains(1250, amounts);
                    Assert.Equal("1", terminal.Answer(TerminalStandIn.Question.PinBypass));
                    // The batch runs with the method asked for (the terminal prints its number).
                    string transmission = null;
                    var printed = new ManualResetEvent(false);
                    // The handler is attached before the batch starts, so the transmission receipt
                    // cannot arrive unseen.
                    api.OnPrintTransmissionReceipt += receipt => { transmission = receipt; printed.Set(); };
                    Assert.True(api.SendTransactionsBatch((LumoAPI.TransactionBatchMethods)1));
                    Assert.True(printed.WaitOne(30000), "no transmission receipt");
                    Assert.Contains("TRANSMISSION 1", transmission);
                    api.Disconnect();
                }
                finally
                {
                    if (agent != null && !agent.HasExited) agent.Kill();
                    try { Directory.Delete(folder, true); } catch (IOException) { }
                }
            }
        }

        [Fact]
        public void MethodCallEndsWhenTheAgentGoesAway()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lumoapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Process agent = null;
            using (var terminal = new TerminalStandIn())
            {
                try
                {
                    LumoAPI.LumoAPI api = Start(terminal, folder, out agent);
                    Assert.True(api.Connect());
                    // A two-minute card delay keeps MakeTransaction waiting for its reply when the
                    // agent is killed three seconds later.
                    terminal.CardDelayMs = 120000;
                    api.Amount = 1250;
                    Exception error = null;
                    // Runs on a background thread so a call that never returns cannot keep the
                    // process alive; any exception is kept for the assertion.
                    var call = new Thread(() => { try { api.MakeTransaction(LumoAPI.TransactionTypes.Purchase); } catch (Exception e) { error = e; } }) { IsBackground = true };
                    call.Start();
                    Thread.Sleep(3000);
                    agent.Kill();
                    // Waits up to 30 seconds: the call must end, and it must have thrown.
                    Assert.True(call.Join(30000), "MakeTransaction still waits for its reply");
                    Assert.NotNull(error);
                }
                finally
                {
                    if (agent != null && !agent.HasExited) agent.Kill();
                    try { Directory.Delete(folder, true); } catch (IOException) { }
                }
            }
        }
    }
}
