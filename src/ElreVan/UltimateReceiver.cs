/*
 * Handles one plugged-in receiver for USBManager. On plug-in it builds the device list, adds it to
 * DeviceManager and selects it in the main window's two list views. On plug-out it removes those
 * devices and moves any lost selection to the first remaining one. USBManager may call these
 * methods off the UI thread, so each queues its work on the application dispatcher. It also
 * chooses between the test and release firmware addresses based on App.TestUri.
 */
using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;











using System.Windows;

using System.Windows.Controls;
using System.Windows.Threading;


using System.Timers;

using Microsoft.Win32;

namespace ElreVan
{
    public class UltimateReceiver : IUSBDevice

    {

        /// <summary>
        /// Set by OnPlugIn; GetDeviceList reads its PnpDeviceID.
        /// </summary>
        USBDeviceInfo usb_device_info;



        public static string FirmwareUri()
        {
            return (((App)Application.Current).TestUri) ?
         "https://firmware.example/extranetassets/test/app/unicorn_dongle.zip"
         :
         "https://firmware.example/software/version/app/unicorn_dongle.zip";
        }

        public static string FirmwareVersionUri()
        {
            return (((App)Application.Current).TestUri) ?
        "https://firmware.example/extranetassets/test/app/utmdngver.txt"
         :
         "https://firmware.example/software/version/app/utmdngver.txt";
        }
        /// <summary>
        /// Built once on first plug-in and then reused, so OnPlugOut removes the same Device
        /// objects that were added.
        /// </summary>
        public ObservableCollection<Device> Devices { get; set; }

        public void OnPlugIn(USBDeviceInfo info)

        {
            this.usb_device_info = info;



            USBManagerDelgate plug_in_l = delegate (USBDeviceInfo delinfo)
            {

                MainWindow mw = Application.Current.MainWindow as MainWindow;

                if (Devices == null)

                {

                    Devices = GetDeviceList();

                }



                foreach (Device d in Devices)

                {

                    DeviceManager.Instance.Add(d);

                    // With several devices, the last one added ends up selected in both views.
                    mw.Device_listview_panel.SelectedItem = d;
                    mw.DevicelistView.SelectedItem = d;


                }
                LogManager.Instance.WriteLogLine("USB device " + 0x047d.ToString("X4") + ":" + 0x8036.ToString("X4") + " plug-in");
            };


            // Plug-in and plug-out work both go through InvokeAsync at the same default priority.
            // They therefore run in the order queued, and Devices exists before OnPlugOut's work
            // uses it.
            Application.Current.Dispatcher.InvokeAsync(() => { plug_in_l(this.usb_device_info); });

        }

        public void OnPlugOut()

        {

            USBManagerDelgate plug_out_l = delegate (USBDeviceInfo info)

            {

                MainWindow mw = Application.Current.MainWindow as MainWindow;

                bool delete_device_list_item_selected = false;
                bool delete_main_devices_itemselected = false;
                foreach (Device d in Devices)

                {
                    // Selection is recorded before each device is removed so it can be restored
                    // afterwards.
                    if (mw.DevicelistView.SelectedItem == d)
                    {
                        delete_main_devices_itemselected = true;
                    }
                    if (mw.Device_listview_panel.SelectedItem == d)
                    {
                        delete_device_list_item_selected = true;
                    }
                    DeviceManager.Instance.Devices.Remove(d);

                }

                // If no devices remain, both selections are left as they are.
                if (DeviceManager.Instance.Devices.Count > 0)
                {
                    if (delete_device_list_item_selected)
                    {
                        mw.Device_listview_panel.SelectedItem = DeviceManager.Instance.Devices[0];
                    }
                    if (delete_main_devices_itemselected)
                    {
                        mw.DevicelistView.SelectedItem = DeviceManager.Instance.Devices[0];
                    }
                }
                LogManager.Instance.WriteLogLine("USB device " + 0x047d.ToString("X4") + ":" + 0x8036.ToString("X4") + " plug-out");
            };


            Application.Current.Dispatcher.InvokeAsync(() => { plug_out_l(this.usb_device_info); });

        }

        public ObservableCollection<Device> GetDeviceList()
        {
            ObservableCollection<Device> array = new ObservableCollection<Device>();


            // Wraps the receiver as one presenter device, tied to its PnpDeviceID and owned by the
            // main window.
            UltimatePresenter presenter = new UltimatePresenter("K75233")
            {
                DeviceID = usb_device_info.PnpDeviceID,
                Owner = Application.Current.MainWindow
            };

            array.Add(presenter);

            return array;
        }
    }

}
