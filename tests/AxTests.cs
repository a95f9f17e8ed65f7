/*
 * Creates EMVLumoAx in-process, points it at a Sagem ML30 on the TerminalStandIn port with a fresh
 * temporary data folder, opens the connection, runs operations, and checks receipts, events and
 * the requests the terminal received. Each test closes the connection before the using block
 * disposes the terminal. Afterwards it deletes its folder, ignoring an IOException.
 */
using System;
using System.IO;
using System.Threading;
using fi.zenleren;
using Xunit;

namespace LumoTests
{
    /// <summary>EMVLumoAx as a COM host drives it, in-process over the terminal stand-in.</summary>
    public class AxTests
    {
        [Fact]
        public void PurchaseThroughEMVLumoAx()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ax-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (var terminal = new TerminalStandIn())
            {
                var ax = new EMVLumoAx();
                ax.TerminalDeviceType = EMVLumoAx.TerminalDeviceTypes.SagemML30;
                ax.CommunicationPortname = terminal.PortName;
                ax.DataStroragePath = folder;
                int receipts = 0;
                // A purchase must raise exactly two receipt events, merchant and customer.
                ax.OnPrintTransactionReceipt += (type, data) => receipts++;
                // FailureInfo becomes the assertion message when opening fails.
                Assert.True(ax.OpenConnection(), ax.FailureInfo);
                // The setter used to read the core's value back instead of writing it, so nothing reached the terminal.
                ax.MenuState = true;
                ax.Amount = 1250;
                Assert.True(ax.MakeTransaction(EMVLumoAx.TransactionTypes.Purchase));
                Assert.Equal(2, receipts);
                Assert.Contains(TerminalStandIn.ReceiptHeader, ax.ReceiptMerchant);
                Assert.Contains("12,50 " + TerminalStandIn.Currency, ax.ReceiptCustomer);
                // Shows that setting MenuState sent the menu request to the terminal.
                Assert.Contains("EnableDisableMenu", terminal.Requests);
                ax.CloseConnection();
            }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void MultiCurrencyPurchaseThenOneStripeReadEvent()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ax-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (var terminal = new TerminalStandIn())
            {
                var ax = new EMVLumoAx();
                ax.TerminalDeviceType = EMVLumoAx.TerminalDeviceTypes.SagemML30;
                ax.CommunicationPortname = terminal.PortName;
                ax.DataStroragePath = folder;
                Assert.True(ax.OpenConnection(), ax.FailureInfo);
                // The price is 10,00 EUR or 5,00 SEK: the terminal charges its own currency and prints the other.
                ax.MultiCurrencyAmount = new System.Collections.Hashtable { { 978, 1000 }, { 752, 500 } };
                Assert.True(ax.MakeMultiCurrencyTransaction(EMVLumoAx.TransactionTypes.Purchase), ax.FailureInfo);
                Assert.Contains("10,00 EUR", ax.ReceiptCustomer);
                Assert.Contains("5,00 SEK", ax.ReceiptCustomer);
                int reads = 0;
                // The count is changed atomically through Interlocked and read by the test's
                // polling loop.
                ax.OnMgStripeReaden += track2 => Interlocked.Increment(ref reads);
                Assert.True(ax.ReadMagStipe());
                // Waits up to 10 s (100 × 100 ms) for the first read. The extra 500 ms gives a
                // duplicate event time to arrive, so that the count of exactly one is meaningful.
                for (int i = 0; i < 100 && reads == 0; i++) Thread.Sleep(100);
                Thread.Sleep(500);
                Assert.Equal(1, reads);
                ax.CloseConnection();
            }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void RestartTwiceThenPurchase()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ax-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (var terminal = new TerminalStandIn(false))
            {
                var ax = new EMVLumoAx();
                ax.TerminalDeviceType = EMVLumoAx.TerminalDeviceTypes.SagemML30;
                ax.CommunicationPortname = terminal.PortName;
                ax.DataStroragePath = folder;
                // A reboot reports TerminalRebooting, then the start-up ends with the properties read again (TerminalReady).
                var ready = new AutoResetEvent(false);
                bool rebooting = false;
                ax.OnTerminalStateChanged += state =>
                {
                    if (state == (int)EMVLumoAx.TerminalStates.TerminalRebooting) rebooting = true;
                    else if (rebooting && state == (int)EMVLumoAx.TerminalStates.TerminalReady) { rebooting = false; ready.Set(); }
                };
                Assert.True(ax.OpenConnection(), ax.FailureInfo);
                // Two restarts in a row, each allowed 30 s, after which a purchase must still go
                // through.
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(ax.RestartTerminal());
                    Assert.True(ready.WaitOne(30000), "restart " + (i + 1) + " did not end");
                }
                ax.Amount = 1250;
                Assert.True(ax.MakeTransaction(EMVLumoAx.TransactionTypes.Purchase), ax.FailureInfo);
                Assert.Contains("12,50 " + TerminalStandIn.Currency, ax.ReceiptCustomer);
                ax.CloseConnection();
            }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
