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

namespace BaxiExample
{
    /// <summary>
    /// A caller of EMVLumoDialogBaxi: opens the Baxi port, checks the terminal is ready, runs one
    /// purchase in the transaction dialog on a Sagem terminal, prints what it gave, closes the port.
    /// Arguments: serial port of the Sagem terminal (the pty of the terminal stand-in), [amount in cents].
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var baxi = new EMVLumoDialogBaxi();
            Console.WriteLine("OpenBaxiPort: " + baxi.OpenBaxiPort());
            for (int i = 0; i < 50 && !baxi.BaxiTerminalReady(); i++) Thread.Sleep(100);
            Console.WriteLine("BaxiTerminalReady: " + baxi.BaxiTerminalReady());

            // The terminal the dialog runs the purchase on: a Sagem on the serial port, once started up.
            DataStorage storage = new DataStorage(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BaxiExample")).FullName);
            EldLogger logger = new EldLogger(ref storage);
            SerialPort port = new SerialPort(args[0], 9600);
            port.Open();
            var ready = new ManualResetEvent(false);
            Sagem sagem = new Sagem(ref port, ref logger);
            sagem.OnStatusUpdateReceived += (code, info) => { if (code == (int)StatusCode.MsgContinueStartup) sagem.ContinueStartUp(); };
            sagem.OnTerminalStateChanged += state => { if (state == (int)TerminalStates.InformationState) ready.Set(); };
            // A terminal that is already running sends no start-up: it is asked for its properties.
            sagem.GetTerminalProperties();
            ready.WaitOne(20000);
            Terminal terminal = new Terminal(ref sagem, ref storage);

            Hashtable transactionHT = new Hashtable();
            bool accepted = baxi.TransactionDialog(ref terminal, (Terminal.TransactionTypes)0, args.Length > 1 ? int.Parse(args[1]) : 1250, "", 0,
                false, false, "fi", false, ref transactionHT, false);
            Console.WriteLine("Accepted: " + accepted + ", ArchiveID: " + baxi.ArchiveID + ", TransactionReceiverAN: " + baxi.TransactionReceiverAN);
            Console.WriteLine("Merchant receipt:\n" + baxi.TransactionReceiptDataMerchant + "\nCustomer receipt:\n" + baxi.TransactionReceiptDataCustomer);
            baxi.CloseBaxiPort();
            Console.WriteLine("BaxiPortOpen: " + baxi.BaxiPortOpen());
            baxi.BaxiDialogDispose();
            sagem.Dispose();
            port.Close();
            return 0;
        }
    }
}
