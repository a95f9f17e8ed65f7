/*
 * Parses the command line, configures a LumoBase from it, and then either runs the main form or,
 * with -NOGUI, loads settings and starts the listener on the console. Option names are matched by
 * prefix or exact text, ignoring case. -CURRPATH, -DATAPATH, -LOGLEVEL and -HTTPTIMEOUT leave
 * stored settings enabled. Any other argument makes LoadConfiguration skip storage so that command
 * line values are kept. An unknown option, or one whose value fails to parse, prints a message and
 * ends the program before anything starts.
 */
using System;
using System.Windows.Forms;
using fi.zenleren;
using fi.zenleren.EMVLumoUtil;

namespace fi.zenleren
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
			Boolean ShowTestUI = true;
			Boolean ShowUI = true;
			Boolean StartInTray = false;
			Boolean HTTPProxyAuthentication = false;
            String CurrentPath = "";
			Boolean StartTCP = false;
			
			Boolean AutoCommPort = false;
			String CommPort = "";
            // DeviceType reaches LumoBase only together with -COMPORT, and is later passed to
            // Enum.Parse, which takes member names or numeric text.
            String DeviceType = "30";
			Boolean UseCommPort = false;
			
			int TCPPort = 1234;
			// TCPCommType is always given to LumoBase, so without -TCPTYPE the DoPay listener is
			// used unless stored settings replace it.
			String TCPCommType = "DOPAYCOMM";
			
			int TCPTimeout = 200;
			// -1 means no option was given, and then Lumo keeps its own timeout. Passing
			// -HTTPTIMEOUT:-1 has the same effect as leaving it out.
			int HTTPTimeout = -1;
			String DataPath = "";
            
            int LogLevel = 0;
			Boolean DontLoadDBConfiguration = false;
			// Command line parameters
			if (args.Length > 0)
			{
				foreach (string Argument in args)
				{
					// Prefixes are matched ignoring case, and the value keeps its case. The Run
					// entry written by LumoBase passes only this option, and it continues before
					// DontLoadDBConfiguration is set, so an autostarted agent still loads stored settings.
					if (Argument.Length >= "-CURRPATH:".Length && Argument.ToUpper().Substring(0, "-CURRPATH:".Length).Equals("-CURRPATH:"))
					{
						try
						{
							// An empty value leaves the current directory unchanged.
							CurrentPath = Argument.Substring("-CURRPATH:".Length, Argument.Length - "-CURRPATH:".Length);
							if (CurrentPath != null && CurrentPath != "")
							{
								// LumoBase relies on this: Init puts storage here when -DATAPATH
								// is empty, and the Run key name comes from this directory. If it
								// fails, the argument falls through and ends as an invalid
								// parameter.
								System.IO.Directory.SetCurrentDirectory(CurrentPath);
							}
	                        continue;
						}
						catch (Exception E)
						{
                            Debugging.BreakHere("Program", "Main(A)", E.Message);
                        }
					}
                	if (Argument.Length >= "-DATAPATH:".Length && Argument.ToUpper().Substring(0, "-DATAPATH:".Length).Equals("-DATAPATH:"))
					{
						try
						{
							// Used both as the DataStorage location in Init and as Lumo's
							// DataStoragePath.
							DataPath = Argument.Substring("-DATAPATH:".Length, Argument.Length - "-DATAPATH:".Length);
	                        continue;
						}
						catch (Exception E)
						{
                            Debugging.BreakHere("Program", "Main(G)", E.Message);
                        }
					}
                	if (Argument.Length >= "-LOGLEVEL:".Length && Argument.ToUpper().Substring(0, "-LOGLEVEL:".Length).Equals("-LOGLEVEL:"))
					{
						try
						{
							// Convert.ToInt16 limits this option to -32768..32767. Anything
							// else throws and ends as an invalid parameter below.
							LogLevel = System.Convert.ToInt16(Argument.Substring("-LOGLEVEL:".Length, Argument.Length - "-LOGLEVEL:".Length));
	                        continue;
						}
						catch (Exception E)
						{
                            Debugging.BreakHere("Program", "Main(G)", E.Message);
                        }
					}
                	if (Argument.Length >= "-HTTPTIMEOUT:".Length && Argument.ToUpper().Substring(0, "-HTTPTIMEOUT:".Length).Equals("-HTTPTIMEOUT:"))
					{
						try
						{
							HTTPTimeout = System.Convert.ToInt16(Argument.Substring("-HTTPTIMEOUT:".Length, Argument.Length - "-HTTPTIMEOUT:".Length));
							continue;
						}
						catch (Exception E)
						{
						    Debugging.BreakHere("Program", "Main: parsing HTTPTimeout", E.Message);
						}
					}
                	// Reached by every other argument, even an empty or invalid one, so any such
                	// argument turns off loading of stored settings.
                	DontLoadDBConfiguration = true;
					if (Argument.ToUpper().Equals("-NOTEST"))
					{
						ShowTestUI = false;
					}
					else if (Argument.ToUpper().Equals("-NOGUI"))
					{
						ShowUI = false;
					}
					else if (Argument.ToUpper().Equals("-TRAY"))
					{
						StartInTray = true;
					}
					else
					{
						if (Argument.Length >= "-COMTYPE:".Length && Argument.ToUpper().Substring(0, "-COMTYPE:".Length).Equals("-COMTYPE:"))
						{
							try
							{
								// -COMTYPE sets the terminal device type. The listener type comes
								// from -TCPTYPE.
								DeviceType = Argument.Substring("-COMTYPE:".Length, Argument.Length - "-COMTYPE:".Length);
								continue;
							}
							catch (Exception E)
							{
							    Debugging.BreakHere("Program", "Main(B)", E.Message);
							}
						}
						if (Argument.Length >= "-COMPORT:".Length && Argument.ToUpper().Substring(0, "-COMPORT:".Length).Equals("-COMPORT:"))
						{
							try
							{
								CommPort = Argument.Substring("-COMPORT:".Length, Argument.Length - "-COMPORT:".Length);
								// AUTO in any case turns on port lookup. Any other text, even
								// empty, is used as the port name.
								if (CommPort.ToUpper().Equals("AUTO"))
								{
									AutoCommPort = true;
								}
								else
								{
									UseCommPort = true;
								}
								continue;
							}
							catch (Exception E)
							{
							    Debugging.BreakHere("Program", "Main(C)", E.Message);
							}
						}
						// Exact matches, so -TCPTYPE:, -TCPPORT: and -TCPTIMEOUT: values fall
						// through to the prefix checks below.
						if (Argument.ToUpper().Equals("-TCP"))
						{
							StartTCP = true;
						}
						else if (Argument.ToUpper().Equals("-HTTPPROXY"))
						{
							HTTPProxyAuthentication = true;
						}
						else
						{
							if (Argument.Length >= "-TCPTYPE:".Length && Argument.ToUpper().Substring(0, "-TCPTYPE:".Length).Equals("-TCPTYPE:"))
							{
								try
								{
									TCPCommType = Argument.Substring("-TCPTYPE:".Length, Argument.Length - "-TCPTYPE:".Length);
									continue;
								}
								catch (Exception E)
								{
								    Debugging.BreakHere("Program", "Main(D)", E.Message);
								}
							}
							if (Argument.Length >= "-TCPPORT:".Length && Argument.ToUpper().Substring(0, "-TCPPORT:".Length).Equals("-TCPPORT:"))
							{
								try
								{
									// Sets only the XMLCOMM port. The DoPay and RFP ports come
									// from defaults or stored settings. Convert.ToUInt16 limits it to
									// 0..65535; anything else throws and ends as an invalid parameter below.
									TCPPort = System.Convert.ToUInt16(Argument.Substring("-TCPPORT:".Length, Argument.Length - "-TCPPORT:".Length));
									continue;
								}
								catch (Exception E)
								{
								    Debugging.BreakHere("Program", "Main(E)", E.Message);
								}
							}
							if (Argument.Length >= "-TCPTIMEOUT:".Length && Argument.ToUpper().Substring(0, "-TCPTIMEOUT:".Length).Equals("-TCPTIMEOUT:"))
							{
								try
								{
									TCPTimeout = System.Convert.ToInt16(Argument.Substring("-TCPTIMEOUT:".Length, Argument.Length - "-TCPTIMEOUT:".Length));
									continue;
								}
								catch (Exception E)
								{
								    Debugging.BreakHere("Program", "Main(F)", E.Message);
								}
							}
							// Empty arguments are skipped here. Every other unmatched argument
							// stops the program.
							if (Argument != "")
							{
								Console.WriteLine("Invalid parameter: {0}", Argument);
								return;
							}
						}
					}
				}
			}
			
			try
			{
				// Init must come first, since HTTPRequestTimeout, HTTPProxyAuthentication and
				// later LoadConfiguration use the Lumo object it creates.
				LumoBase EMV = new LumoBase();
	            EMV.Init(DataPath, DontLoadDBConfiguration, LogLevel);
				EMV.ShowTestUI = ShowTestUI;
				EMV.StartInTray = StartInTray;
				// AUTO wins when both forms of -COMPORT were given.
				if (AutoCommPort == true)
				{
					EMV.AutoCommPort = true;
					EMV.DeviceType = DeviceType;
				}
				else if (UseCommPort == true)
				{
					EMV.CommPort = CommPort;
                    EMV.DeviceType = DeviceType;
				}

				if (HTTPTimeout != -1)
				{
					EMV.HTTPRequestTimeout = HTTPTimeout;
				}

				// Always applied, so without -HTTPPROXY proxy authentication is turned off on Lumo
				// unless stored settings later replace it.
				EMV.HTTPProxyAuthentication = HTTPProxyAuthentication;
				EMV.StartTCP = StartTCP;
				EMV.TCPCommType = TCPCommType;
				EMV.DataStoragePath = DataPath;
				// When stored settings are loaded, LoadConfiguration replaces ServerPort and the
				// other stored values, but DisconnectTimeout keeps the value set here.
				EMV.ServerPort = TCPPort;
				EMV.DisconnectTimeout = TCPTimeout;

	            if (ShowUI == true)
	            {
	                Application.EnableVisualStyles();
	                Application.SetCompatibleTextRenderingDefault(false);
	                Application.Run(new fMain(ref EMV));
	            }
	            else
	            {
	                // console version
					EMV.Start();
					EMV.StartComm();
	            }
			}
			catch (Exception E)
			{
                // Errors from building or starting LumoBase, an XMLCOMM listener included, end
                // here. A DoPay start failure is already caught and logged inside StartComm.
                Debugging.BreakHere("Program", "Main(H)", E.Message);
                if (ShowUI == true)
	            {
					MessageBox.Show("Unexpected error occurred: " + E.Message);
                }
                else
                {
					System.Console.WriteLine("Unexpected error occurred: " + E.Message);
                }
            }
        }
    }
}
