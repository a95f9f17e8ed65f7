using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;



namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// Maps PnP device IDs to COM port names. FirstUSBDevice holds the key of the first entry added
    /// since it was last cleared.
    /// </summary>
    public class ComPortList
    {
        //error reporting event
        public event ErrorMessageEventHandler   HasErrorMessage;
        private void OnErrors(string functionName, string errorMessage)
        {
            if (HasErrorMessage != null)
            {
                HasErrorMessage("ComPortList[WIN]", functionName, errorMessage);
            }
            else
            {
                Debugging.BreakHere("ComPortList[WIN]", functionName, "[Event not handled] " + errorMessage);
            }
        }

        //instance list
        private Hashtable m_USB_ComPorts = new Hashtable();
        public string FirstUSBDevice
        {
            get
            {
                return m_FirstUSBDevice;
            }
            set
            {
                m_FirstUSBDevice = value;
            }
        }
        private string m_FirstUSBDevice = "";

        /// <summary>
        /// Scans once, at construction. Any exception ends the scan and is reported, and the
        /// entries added so far are kept.
        /// </summary>
        public ComPortList()
        {
            try
            {
                SelectQuery query = new SelectQuery("Win32_PnPEntity");
                string comPort;
                string devId;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection found = searcher.Get())
                foreach (ManagementObject obj in found)
                {
                    // An entity without a Name reads as "" and matches neither text.
                    if (Convert.ToString(obj["Name"]).ToUpper().Contains("(COM") || 
                        Convert.ToString(obj["Name"]).ToUpper().Contains("TELIUM COMM"))
                    {
                        // "Port (COM3)" becomes "3)" here, then "COM3" below. A name without
                        // "(COM" has no port and is stored as "N/A".
                        comPort = "N/A";
                        if (obj["Name"].ToString().ToUpper().IndexOf("(COM") >= 0)
                        {
                            comPort = obj["Name"].ToString().Substring(obj["Name"].ToString().ToUpper().IndexOf("(COM") + 4);
                            comPort = "COM" + comPort.TrimEnd(')');
                        }
                        devId = (obj["PNPDeviceID"]).ToString().ToUpper();
                        // The upper-cased ID is used only for matching. The entry keeps the casing
                        // WMI reported.
                        if (devId.StartsWith("USB\\VID_079B&PID_0028"))
                        {
                            AddDevice(obj["PNPDeviceID"].ToString(), comPort);
                        }
                        else if (devId.StartsWith("USBCDCACM\\VID_079B&PID_0028\\1&2B53A856&1&6_3"))
                        // these devices are registered with hardcoded
                        // device IDs, like:
                        // USB\VID_079B&PID_0028\6&38A96F6E&0&4
                        {
                            // The port is stored as "N/A", which UsbEventArrived accepts for any
                            // PortName.
                            AddDevice("USB\\VID_079B&PID_0028\\6&38A96F6E&0&4", "N/A");
                        }
                        else if (devId.StartsWith("USBCDCACM\\VID_079B&PID_0028\\1&2B53A856&1&6_1"))
                        {
                            AddDevice("USB\\VID_079B&PID_0028\\6&1AB6A512&0&1", "N/A");
                        }
                        else if (devId.StartsWith("USBCDCACM\\VID_079B&PID_0028"))
                        {
                            // This general prefix must come after the more specific ones, or it
                            // would catch them first.
                            AddDevice("USB\\VID_079B&PID_0028\\5&2FD0C55&0&1", comPort);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrors("ComPortList", ex.Message);
            }
        }
        public bool RemoveDevice(string deviceId)
        {
            bool result = false;
            
            try
            {
                // A missing key is ignored. A null key throws, which is reported, and the method
                // returns false.
                m_USB_ComPorts.Remove(deviceId);

                if (FirstUSBDevice == deviceId)
                {
                    // Clearing it lets the next AddDevice become the first device.
                    FirstUSBDevice = "";
                }

                result = true;
            }
            catch (Exception ex)
            {
                OnErrors("RemoveDevice", ex.Message);
            }
            
            return result;
        }
        public void AddDevice(string deviceId, string comName)
        {
            // A duplicate key throws ArgumentException, which ends the constructor's scan.
            m_USB_ComPorts.Add(deviceId, comName);

            if (FirstUSBDevice == "")
            {
                FirstUSBDevice = deviceId;
            }
        }
        public string CheckDevice(string deviceId)
        {
            // Returns null for an unknown key, including "".
            return (string)(m_USB_ComPorts[deviceId]);
        }
    } // ComPortList
} // fi.zenleren.EMVLumoDevice
