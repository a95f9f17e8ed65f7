using System;
using System.Management;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;

namespace fi.zenleren.EMVLumoDevice
{
    public class PortConnectionHandler
    {
        //error reporting event
        public event ErrorMessageEventHandler   HasErrorMessage;
        private void OnErrors(string functionName, string errorMessage)
        {
            if (HasErrorMessage != null)
            {
                HasErrorMessage("PortConnectionHandler[WIN]", functionName, errorMessage);
            }
            else
            {
                Debugging.BreakHere("PortConnectionHandler[WIN]", functionName, "[Event not handled] " + errorMessage);
            }
        }

        //port change handler event
        public delegate void           PortStateChangedHandler(bool Removed);
        public event PortStateChangedHandler PortStateChangeReceived;
        private string m_PortName       = "";
        public string PortName
        {
            get
            {
                return m_PortName;
            }
            set
            {
                m_PortName = value;
            }
        }

        //USB detection
        private ManagementEventWatcher m_MEW;
        /// <summary>
        /// Building the list here runs the WMI scan whenever a handler is created.
        /// </summary>
        private ComPortList m_ComPortList = new ComPortList();

        public PortConnectionHandler()
        {  }

        //we're looking for first Sagem device
        public string GetFirstSagemPort()
        {
            try
            {
                // With no device FirstUSBDevice is "", the lookup gives null and the result is
                // "N/A".
                string portName = m_ComPortList.CheckDevice(m_ComPortList.FirstUSBDevice);
                if (portName == null)
                {
                    portName = "N/A";
                }
                return portName.ToUpper();
            }
            catch (Exception ex)
            {
                OnErrors("GetFirstSagemPort", ex.Message);
                return "N/A";
            }
        }

        //start to monitor event. We start monitoring event of USBControllerDevice.
        public void Start()
        {
            ManagementOperationObserver observer = new ManagementOperationObserver();
            WqlEventQuery query;

            try
            {
                ManagementScope mScope = new ManagementScope(@"root\CIMV2");
                mScope.Options.EnablePrivileges = true;

                query = new WqlEventQuery();
                query.EventClassName = "__InstanceOperationEvent";
                // WMI polls once a second, so an attach or detach can be reported up to about a
                // second late.
                query.WithinInterval = new TimeSpan(0, 0, 1);
                // Covers creation, deletion and modification. Modification events match neither
                // branch in UsbEventArrived.
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";

                // A watcher from an earlier Start is stopped and released before it is replaced.
                if (m_MEW != null)
                {
                    m_MEW.Stop();
                    m_MEW.Dispose();
                }
                m_MEW = new ManagementEventWatcher(query);

                // The handler runs on a WMI thread, so PortStateChangeReceived subscribers run
                // there too.
                m_MEW.EventArrived += new EventArrivedEventHandler(UsbEventArrived);

                m_MEW.Start();
            }
            catch (Exception ex)
            {
                OnErrors("Start", ex.Message);
            }
        }
        public void Stop()
        {
            try
            {
                // Calling this before Start throws on the null watcher, and the error is reported.
                m_MEW.Stop();
            }
            catch (Exception ex)
            {
                OnErrors("Stop", ex.Message);
            }
        }
        
        //Event Arrived
        public void UsbEventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject mbo = null;
                string deviceId = "";
                string portName = "";
                // Only the last embedded object is kept. If there is none, deviceId stays "", the
                // lookup gives null and nothing is raised.
                foreach (PropertyData pd in e.NewEvent.Properties)
                {
                    if (pd.Value is ManagementBaseObject)
                    {
                        ManagementBaseObject controllerDevice = (ManagementBaseObject)pd.Value;
                        PropertyData prop = controllerDevice.Properties["Dependent"];
                        // A value like ...:Win32_PnPEntity.DeviceID="USB\\VID_1234" yields
                        // USB\VID_1234 once the quotes are trimmed and the doubled backslashes are
                        // collapsed.
                        string[] parts = prop.Value.ToString().Split('=');
                        string[] parts2 = parts[0].Split(':');
                        string className = parts2[1];
                        deviceId = parts[1].Trim('\"').Replace(@"\\", @"\");
                    }
                }
                mbo = e.NewEvent;
                portName = m_ComPortList.CheckDevice(deviceId);
                if (portName != null)
                {
                    // The comparison ignores case. "N/A" entries match any PortName.
                    if (portName.ToUpper() == m_PortName.ToUpper() || portName == "N/A")
                    {
                        if (mbo.ClassPath.ClassName == "__InstanceCreationEvent")
                        {
                            OnPortStateChangeReceived(false);
                        }
                        // If Device is detached
                        else if (mbo.ClassPath.ClassName == "__InstanceDeletionEvent")
                        {
                            OnPortStateChangeReceived(true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrors("UsbEventArrived", ex.Message);
            }
        }


        /// <summary>
        /// Removed is true on detach and false on attach.
        /// </summary>
        protected virtual void OnPortStateChangeReceived(bool Removed)
        {
            if (PortStateChangeReceived != null)
            {
                PortStateChangeReceived(Removed);
            }
        }
    } // PortConnectionHandler
} // fi.zenleren.EMVLumoDevice
