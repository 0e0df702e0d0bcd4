/*
 * Tracks which USB hubs WMI reports as present and maps each one to a handler object chosen by its
 * vendor and product ID. Callers first Register a handler type under a "VVVV:PPPP" key. When
 * OnDeviceChanged sees a device-node change, it runs DeviceChanged in the background. That call
 * drops the handlers of devices no longer listed and then creates one handler for each newly
 * listed device whose key is registered. Devices are matched by PnpDeviceID alone, so a hub keeps
 * its handler until that ID leaves the query result.
 */
using System;

using System.Collections.Generic;


using System.Management;


using System.Text.RegularExpressions;



namespace ElreVan

{
    public class USBManager

    {

        private const int DBT_DEVICEARRIVAL = 0x8000;

        private const int DBT_DEVICEQUERYREMOVE = 0x8001;

        private const int DBT_DEVICEREMOVEPENDING = 0x8003;

        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private const int DBT_DEVTYP_PORT = 0x0003; // Serial

        /// <summary>
        /// The only event code OnDeviceChanged acts on; all other codes are ignored.
        /// </summary>
        private const int DBT_DEVNODES_CHANGED = 0x0007;



        /// <summary>
        /// Maps a key such as "1A2B:3C4D" to the IUSBDevice type to create when a hub with that
        /// vendor and product ID appears.
        /// </summary>
        private Dictionary<string, Type> event_table;

        /// <summary>
        /// Live handlers, one per present device whose ID was registered; keys compare by
        /// PnpDeviceID through USBDeviceInfo's Equals and GetHashCode.
        /// </summary>
        public Dictionary<USBDeviceInfo, IUSBDevice> device_list;



        public USBManager()

        {

            this.event_table = new Dictionary<string, Type>();

            this.device_list = new Dictionary<USBDeviceInfo, IUSBDevice>();

        }



        /// <summary>
        /// Builds the key from four uppercase hex digits per ID, so (0x1A2B, 0x3C4D) becomes
        /// "1A2B:3C4D", the same form USBDeviceInfo.ID produces. A type that doesn't implement
        /// IUSBDevice returns -1, and registering the same pair twice makes Dictionary.Add throw.
        /// </summary>
        public int Register(Tuple<int, int> usb_device_id, Type type)

        {

            if (typeof(IUSBDevice).IsAssignableFrom(type) == false)

            {

                return -1;

            }

            else

            {

                event_table.Add(
                    String.Format("{0}:{1}", usb_device_id.Item1.ToString("X4"), usb_device_id.Item2.ToString("X4")),
                    type);
                return 0;
            }

        }



        /// <summary>
        /// Removal runs before attach, and each step runs its own WMI query and takes the lock on
        /// its own.
        /// </summary>
        public void DeviceChanged()

        {

            DeviceRemove();

            DeviceAttach();

        }



        public void DeviceAttach()

        {

            // Scans run on the UI thread at start and on thread-pool threads after device changes;
            // the lock keeps two of them from changing device_list at once.
            lock (device_list)

            {

                foreach (USBDeviceInfo k in GetUSBDevices())

                {

                    Type type;

                    // Skips devices that already have a handler, so repeated scans create at most
                    // one instance per PnpDeviceID.
                    if (device_list.ContainsKey(k) == false && event_table.ContainsKey(k.ID))

                    {

                        if (event_table.TryGetValue(k.ID, out type) == true)

                        {

                            // The type needs a public parameterless constructor; a fresh handler
                            // is made for each matching device.
                            IUSBDevice usb_dev = Activator.CreateInstance(type) as IUSBDevice;

                            // The handler is stored before OnPlugIn runs, so a later removal scan
                            // can find it.
                            device_list.Add(k, usb_dev);

                            usb_dev.OnPlugIn(k);

                        }

                    }

                }

            }

        }



        public delegate void DeviceEvent();



        public void OnDeviceChanged(int device_event)

        {

            if (device_event == DBT_DEVNODES_CHANGED)

            {

                DeviceEvent de = new DeviceEvent(DeviceChanged);

                // The completion callback does nothing; BeginInvoke returns at once and
                // DeviceChanged runs on a pool thread.
                AsyncCallback ac = delegate (IAsyncResult ar)

                {

                };

                de.BeginInvoke(ac, new object());

            }

        }



        public void DeviceRemove()

        {

            lock (device_list)

            {

                List<USBDeviceInfo> dev_list = GetUSBDevices();

                List<USBDeviceInfo> removed = new List<USBDeviceInfo>();



                // Handlers are told first and the keys are removed in a second loop, because
                // removing from device_list while enumerating its Keys would throw.
                foreach (USBDeviceInfo k in device_list.Keys)

                {

                    if (dev_list.Contains(k) == false)

                    {

                        removed.Add(k);

                        if (device_list.TryGetValue(k, out IUSBDevice device) == true)

                        {

                            device.OnPlugOut();

                        }

                    }

                }



                foreach (USBDeviceInfo k in removed)

                {

                    device_list.Remove(k);

                }

            }

        }



        public static List<USBDeviceInfo> GetUSBDevices()

        {

            List<USBDeviceInfo> usbDevices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;

            // Lists every Win32_USBHub instance; the searcher is disposed as soon as Get has
            // returned the collection.
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub"))

                collection = searcher.Get();



            foreach (var device in collection)

            {

                usbDevices.Add(new USBDeviceInfo(

                (string)device.GetPropertyValue("PNPDeviceID"),

                (string)device.GetPropertyValue("Description")

                ));

            }



            collection.Dispose();

            return usbDevices;

        }

    }



    public interface IUSBDevice
    {
        void OnPlugIn(USBDeviceInfo info);

        void OnPlugOut();
    }

    public delegate void USBManagerDelgate(USBDeviceInfo info);

    public class USBDeviceInfo : IComparable<USBDeviceInfo>, IEquatable<USBDeviceInfo>

    {

        /// <summary>
        /// Stays -1 when PnpDeviceID has no VID_ part; PID then stays -1 as well, because the
        /// constructor returns early.
        /// </summary>
        public int VID { get; private set; } = -1;

        public int PID { get; private set; } = -1;



        public USBDeviceInfo(string pnpDeviceID, string description)

        {

            PnpDeviceID = pnpDeviceID;

            Description = description;



            // Example: for "USB\VID_1A2B&PID_3C4D\5" this matches "VID_1A2B". The second match
            // picks "1A2B", because "D_" breaks the hex run, and parsing gives 6699.
            Match m = Regex.Match(PnpDeviceID, @"VID_[0-9a-fA-F]{4}");

            if (m.Success)

            {

                m = Regex.Match(m.ToString(), @"[0-9a-fA-F]{4}");

                VID = int.Parse(m.ToString(), System.Globalization.NumberStyles.HexNumber);

            }

            else

            {

                return;

            }



            m = Regex.Match(PnpDeviceID, @"PID_[0-9a-fA-F]{4}");

            if (m.Success)

            {

                m = Regex.Match(m.ToString(), @"[0-9a-fA-F]{4}");

                PID = int.Parse(m.ToString(), System.Globalization.NumberStyles.HexNumber);

            }

        }



        public string PnpDeviceID { get; private set; }



        public string Description { get; private set; }



        public string ID

        {

            get

            {

                // Formats both IDs the same way Register does; with the -1 defaults each part
                // becomes FFFFFFFF, which matches no key built from non-negative IDs.
                return String.Format("{0}:{1}", VID.ToString("X4"), PID.ToString("X4"));

            }

        }



        /// <summary>
        /// Ordering, equality and hashing all use PnpDeviceID only, so Description never affects
        /// lookups.
        /// </summary>
        public int CompareTo(USBDeviceInfo other)

        {

            return this.PnpDeviceID.CompareTo(other.PnpDeviceID);

        }



        public bool Equals(USBDeviceInfo other)

        {

            return this.PnpDeviceID.Equals(other.PnpDeviceID);

        }



        public override int GetHashCode()

        {

            return this.PnpDeviceID.GetHashCode();

        }

    }

}
