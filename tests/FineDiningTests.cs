using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using fi.zenleren;
using Xunit;

namespace LumoTests
{
    /// <summary>Pay at table: FineDining beside the DoPay server, with the restaurant stand-in (stubs/restaurant.py)
    /// on the RFP port.</summary>
    [Collection("Terminal agent")]
    public class FineDiningTests
    {
        static int NumberInputs(TerminalStandIn terminal) { return Array.FindAll(terminal.Requests, r => r == "GetNumberInput").Length; }

        [Fact]
        public void KeyedBillIsPaidThenUnknownBillShowsErrorAndLoopGoesOn()
        {
            using (TcpAgent agent = new TcpAgent(CommAPIType.DoPayComm))
            {
                int rfpPort = TcpAgent.FreePort();
                string oscarOut = "";
                Process oscar = Process.Start(new ProcessStartInfo("python3", string.Format("{0} --rfp-port {1} --dopay-port {2} 4711=1500",
                    TcpAgent.Stub("restaurant.py"), rfpPort, agent.Port)) { UseShellExecute = false, RedirectStandardOutput = true });
                oscar.OutputDataReceived += (s, e) => { lock (oscar) oscarOut += e.Data + "\n"; };
                oscar.BeginOutputReadLine();
                try
                {
                    TcpAgent.Until(() => oscarOut.Contains("LISTENING"));
                    agent.Terminal.KeyedDigits = "4711";
                    // The agent restarted against a terminal that keeps running: it opens the port again.
                    agent.Lumo.CloseConnection();
                    Assert.True(agent.Lumo.OpenConnection(), agent.Lumo.FailureInfo);
                    FineDining fd = new FineDining(ref agent.Storage, ref agent.Lumo, rfpPort, ref agent.Logger);
                    Thread t = new Thread(fd.Start);
                    t.IsBackground = true;
                    t.Start();
                    TcpAgent.Until(() => oscarOut.Contains("DOPAY 4711"));
                    Assert.Contains("DOPAY 4711 <EmvCard><DoPay>True</DoPay>", oscarOut);
                    Assert.Contains("<GetArchieve>4711</GetArchieve>", oscarOut);
                    // FineDining asks for the next bill; the same keys now name a bill the restaurant no longer holds
                    TcpAgent.Until(() => NumberInputs(agent.Terminal) == 2);
                    TcpAgent.Until(() => agent.Terminal.Displayed.Contains("Bill 4711 not found"));
                    TcpAgent.Until(() => NumberInputs(agent.Terminal) == 3);
                    fd.Stop();
                }
                finally
                {
                    oscar.Kill();
                }
            }
        }
    }
}
