// Stand-in for the Bluetooth radio and its library (device discovery, pairing, removal), which
// these machines do not have. Compiled into EMVLumo.dll; EMVLumo's Bluetooth methods call it.
// Devices in range: the file named by the environment variable LUMO_BLUETOOTH_DEVICES (no variable
// or no file: none in range), read at each search, one device a line: "address<TAB>name[<TAB>PIN]".
// A device with a PIN pairs only with that PIN, one without pairs with any. Pairings (with their
// PIN) are kept while the process runs; RemoveDevice forgets one.
using System;
using System.Collections;
using System.IO;

namespace fi.zenleren.Stubs
{
    internal static class BluetoothRadio
    {
        internal class Device
        {
            public string Address;
            public string Name;
            public string PIN;
        }

        private static Hashtable m_Paired = new Hashtable();

        private static ArrayList InRange()
        {
            ArrayList devices = new ArrayList();
            string path = Environment.GetEnvironmentVariable("LUMO_BLUETOOTH_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return devices;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 2) continue;
                Device device = new Device();
                device.Address = fields[0].Trim();
                device.Name = fields[1].Trim();
                device.PIN = fields.Length > 2 ? fields[2].Trim() : "";
                devices.Add(device);
            }
            return devices;
        }

        /// <summary>
        /// Devices in range, at most maxDevices: paired ones when authenticated or remembered is
        /// asked, the others when unknown is.
        /// </summary>
        public static Device[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            ArrayList found = new ArrayList();
            foreach (Device device in InRange())
            {
                if (found.Count >= maxDevices) break;
                bool paired = m_Paired.ContainsKey(device.Address);
                if ((paired && (authenticated || remembered)) || (!paired && unknown)) found.Add(device);
            }
            return (Device[])found.ToArray(typeof(Device));
        }

        public static bool PairRequest(string address, string pin)
        {
            foreach (Device device in InRange())
            {
                if (device.Address != address) continue;
                if (device.PIN != "" && device.PIN != pin) return false;
                m_Paired[address] = pin;
                return true;
            }
            return false;
        }

        public static void RemoveDevice(string address)
        {
            m_Paired.Remove(address);
        }
    }
}
