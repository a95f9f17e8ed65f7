/*
 * Sets the terminal type, serial port and storage path on one EMVLumoAx, hooks console printing to
 * its three events, and only then opens the connection. Each amount argument becomes a purchase:
 * Amount is set first, because MakeTransaction takes only the transaction type. The result,
 * failure text and receipts are then read back from properties.
 */
using System;
using System.IO;
using fi.zenleren;

namespace AxExample
{
    /// <summary>
    /// A COM host's part: EMVLumoAx on a Sagem terminal, one purchase per amount, each in the
    /// transaction dialog. Arguments: serial port (the pty of the terminal stand-in), amounts in cents.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var ax = new EMVLumoAx();
            ax.TerminalDeviceType = EMVLumoAx.TerminalDeviceTypes.SagemML30;
            ax.CommunicationPortname = args[0];
            ax.DataStroragePath = Path.Combine(Path.GetTempPath(), "AxExample");
            // The storage directory under the temp path is created before connecting. If it
            // already exists, CreateDirectory leaves it as it is.
            Directory.CreateDirectory(ax.DataStroragePath);
            ax.OnTransactionStateChanged += (type, amount, archiveID, result, inputType, tvr, tsi, state, receiverAN, checkIdentity, issuerCountryCode, syncID) =>
                Console.WriteLine("TransactionStateChanged: state " + state + ", amount " + amount + ", archive id " + archiveID);
            ax.OnPrintTransactionReceipt += (receiptType, receiptData) => Console.WriteLine("PrintTransactionReceipt " + receiptType);
            ax.OnTransactionFinished += (statusCode, result, receiverAN) => Console.WriteLine("TransactionFinished: result " + result + ", receiver " + receiverAN);
            if (!ax.OpenConnection())
            {
                Console.WriteLine("OpenConnection failed: " + ax.FailureInfo);
                return 1;
            }
            // Starts at 1 because args[0] is the port. Given only a port, no purchase runs and the
            // connection just opens and closes.
            for (int i = 1; i < args.Length; i++)
            {
                ax.Amount = int.Parse(args[i]);
                Console.WriteLine("MakeTransaction(" + ax.Amount + "): " + ax.MakeTransaction(EMVLumoAx.TransactionTypes.Purchase)
                    + ", TransactionResult " + ax.TransactionResult);
                // Failure text prints only when non-empty, and the exit code stays 0 whatever the
                // purchases returned.
                if (ax.FailureInfo != "")
                    Console.WriteLine("FailureInfo: " + ax.FailureInfo);
                Console.WriteLine("Merchant receipt:\n" + ax.ReceiptMerchant + "\nCustomer receipt:\n" + ax.ReceiptCustomer);
            }
            ax.CloseConnection();
            return 0;
        }
    }
}
