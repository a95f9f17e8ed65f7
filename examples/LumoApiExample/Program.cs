using System;
using System.Threading;

namespace LumoApiExample
{
    /// <summary>
    /// A POS's part: connects to the agent on 127.0.0.1, runs one purchase and prints what it gets.
    /// Arguments: [agent port, default 1234] [amount in cents, default 1250].
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1234;
            int amount = args.Length > 1 ? int.Parse(args[1]) : 1250;
            var api = new LumoAPI.LumoAPI();
            var finished = new ManualResetEvent(false);
            api.OnStatusUpdateReceived += (code, info) => Console.WriteLine("StatusUpdate: " + code + " " + info);
            api.OnTransactionStateChanged += (type, sum, archiveID, result, inputType, tvr, tsi, state, receiverAN, checkIdentity, issuerCountryCode, syncID) =>
                Console.WriteLine("TransactionStateChanged: state " + state + ", amount " + sum + ", archive id " + archiveID);
            // Setting the ref flag to true accepts every PIN bypass request.
            api.OnBypassPINRequest += (ref bool bypassAccepted) => { bypassAccepted = true; Console.WriteLine("BypassPINRequest: accepted"); };
            api.OnTransactionFinished += (statusCode, result, receiverAN) =>
            {
                Console.WriteLine("TransactionFinished: status " + statusCode + ", result " + result + ", receiver " + receiverAN);
                finished.Set();
            };
            // Connect runs only if Initialize succeeds, and either failing ends with exit code 1.
            if (!api.Initialize("127.0.0.1", port, false) || !api.Connect())
            {
                Console.WriteLine("The agent does not answer on 127.0.0.1:" + port);
                return 1;
            }
            api.Amount = amount;
            // Archive id from the clock, e.g. 14:05:09 gives "POS1-140509". Two runs in the same
            // second share an id.
            api.ArchiveID = "POS1-" + DateTime.Now.ToString("HHmmss");
            Console.WriteLine("Amount: " + api.Amount + ", StartTransaction: " + api.StartTransaction());
            // The timeout result is not checked, so after two minutes the properties print
            // whatever they hold.
            finished.WaitOne(TimeSpan.FromMinutes(2));
            Console.WriteLine("TransactionResult: " + api.TransactionResult);
            string failureInfo = api.FailureInfo;
            if (failureInfo != "") Console.WriteLine("FailureInfo: " + failureInfo);
            Console.WriteLine("Merchant receipt:\n" + api.ReceiptMerchant);
            Console.WriteLine("Customer receipt:\n" + api.ReceiptCustomer);
            api.Disconnect();
            return 0;
        }
    }
}
