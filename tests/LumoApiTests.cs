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
        [Fact]
        public void PurchaseThroughTheAgent()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lumoapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // -TCPPORT is read as a short, so the port is taken below 32768.
            int port = 20000;
            for (var r = new Random(); ; )
                try { port = 20000 + r.Next(12000); var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); break; }
                catch (SocketException) { }
            using (var terminal = new TerminalStandIn())
            using (var agent = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EMVLumoAgent.exe")
                + "\" -DATAPATH:" + folder + " -NOGUI -TCPTYPE:XMLCOMM -TCPPORT:" + port + " -COMPORT:" + terminal.PortName + " -COMTYPE:30") { UseShellExecute = false }))
            {
                try
                {
                    // A failed Initialize leaves its LumoAPI waiting on a stale close, so each try takes a new one.
                    LumoAPI.LumoAPI api;
                    for (int i = 0; !(api = new LumoAPI.LumoAPI()).Initialize("127.0.0.1", port, false); i++)
                    {
                        Assert.True(i < 300, "the agent does not listen");
                        Thread.Sleep(100);
                    }
                    var amounts = new List<int>();
                    var finished = new ManualResetEvent(false);
                    api.OnTransactionStateChanged += (type, sum, archiveID, result, input, tvr, tsi, state, an, id, country, sync) => { lock (amounts) amounts.Add(sum); };
                    api.OnBypassPINRequest += (ref bool accepted) => accepted = true;
                    api.OnTransactionFinished += (status, result, an) => finished.Set();
                    Assert.True(api.Connect());
                    terminal.Ask(TerminalStandIn.Question.PinBypass);
                    api.Amount = 1250;
                    Assert.Equal(1250, api.Amount);
                    api.ArchiveID = "POS1-1";
                    Assert.True(api.StartTransaction());
                    Assert.True(finished.WaitOne(60000), "no TransactionFinished");
                    Assert.Equal((int)fi.zenleren.EMVLumoAPI.AuthorizationResults.OnlineAuthorized, api.TransactionResult);
                    Assert.Contains(TerminalStandIn.ReceiptHeader, api.ReceiptMerchant);
                    Assert.Contains("12,50 " + TerminalStandIn.Currency, api.ReceiptCustomer);
                    lock (amounts) Assert.Contains(1250, amounts);
                    Assert.Equal("1", terminal.Answer(TerminalStandIn.Question.PinBypass));
                    api.Disconnect();
                }
                finally
                {
                    if (!agent.HasExited) agent.Kill();
                    try { Directory.Delete(folder, true); } catch (IOException) { }
                }
            }
        }
    }
}
