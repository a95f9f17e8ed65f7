using System;
using System.Collections;
using System.IO;
using System.IO.Ports;
using System.Threading;
using fi.zenleren;
using fi.zenleren.EMVLumoAPI;
using fi.zenleren.EMVLumoCore;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

namespace LumoTests
{
    /// <summary>EMVLumoDialogBaxi: its port on the baxi_dotnet stand-in, its purchase in the dialog on a Sagem terminal.</summary>
    public class BaxiTests
    {
        [Fact]
        public void PurchaseThroughTheBaxiWrapper()
        {
            string folder = Path.Combine(Path.GetTempPath(), "baxi-" + Guid.NewGuid().ToString("N"));
            using (var standIn = new TerminalStandIn())
            {
                var baxi = new EMVLumoDialogBaxi();
                Assert.True(baxi.OpenBaxiPort());
                // Polls at most 50 times at 100 ms, giving the wrapper about five seconds to
                // report ready before the next assertion fails.
                for (int i = 0; i < 50 && !baxi.BaxiTerminalReady(); i++) Thread.Sleep(100);
                Assert.True(baxi.BaxiTerminalReady());

                DataStorage storage = new DataStorage(Directory.CreateDirectory(folder).FullName);
                EldLogger logger = new EldLogger(ref storage);
                SerialPort port = new SerialPort(standIn.PortName, 9600);
                port.Open();
                var ready = new ManualResetEvent(false);
                Sagem sagem = new Sagem(ref port, ref logger);
                // Start-up pauses at MsgContinueStartup until ContinueStartUp is called.
                // InformationState then marks the terminal ready, and the test waits up to 20
                // seconds for it.
                sagem.OnStatusUpdateReceived += (code, info) => { if (code == (int)StatusCode.MsgContinueStartup) sagem.ContinueStartUp(); };
                sagem.OnTerminalStateChanged += state => { if (state == (int)TerminalStates.InformationState) ready.Set(); };
                Assert.True(ready.WaitOne(20000));
                Terminal terminal = new Terminal(ref sagem, ref storage);

                Hashtable transactionHT = new Hashtable();
                Assert.True(baxi.TransactionDialog(ref terminal, (Terminal.TransactionTypes)0, 1250, "", 0, false, false, "fi", false, ref transactionHT, false));
                Assert.Contains(TerminalStandIn.ReceiptHeader, baxi.TransactionReceiptDataMerchant);
                // The amount 1250 appears on the receipt as 12,50, with a decimal comma.
                Assert.Contains("12,50 " + TerminalStandIn.Currency, baxi.TransactionReceiptDataCustomer);
                Assert.Contains("Archive: " + baxi.ArchiveID, baxi.TransactionReceiptDataCustomer);
                Assert.NotEqual("", baxi.ArchiveID);
                baxi.CloseBaxiPort();
                Assert.False(baxi.BaxiPortOpen());
                baxi.BaxiDialogDispose();
                sagem.Dispose();
                port.Close();
            }
            // An IOException while deleting the temporary folder is swallowed, so a file still
            // held open does not fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
