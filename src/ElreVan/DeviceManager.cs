using System.Collections.ObjectModel;

namespace ElreVan
{
    /// <summary>
    /// The devices of every plugged-in receiver; the main window's lists show this collection.
    /// </summary>
    public class DeviceManager
    {
        public static DeviceManager Instance { get; } = new DeviceManager();

        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        public void Add(Device device)
        {
            Devices.Add(device);
        }
    }
}
