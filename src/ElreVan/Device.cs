/*
 * Declares the integer codes for device event types and buttons, a throttle setting, and the modes
 * a device can be in. It also defines a named device model with a settable ID and owner window, a
 * subclass of it, and a class that holds a screen rectangle.
 */
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace ElreVan
{
    public static class DeviceEvent
    {
        public const int TYPE_MOTION = 1;
        public const int TYPE_COMMAND = 3;

        public const int EVENT_TOP_DOWN = 7;
        public const int EVENT_TOP_UP = 8;
        public const int EVENT_TOP_CLICK = 9;
        public const int EVENT_BOTTOM_DOWN = 4;
        public const int EVENT_BOTTOM_UP = 5;
        public const int EVENT_BOTTOM_CLICK = 6;

        /// <summary>
        /// This is a static, writable field, so a single value is shared by every user in the
        /// process.
        /// </summary>
        public static int throttleIndex = 0;

        public const int EVENT_THROTTLE = 20;

        public enum DeviceMode
        {
            NONE, POINTER, HIGHLIGHTER, MOUSE_CLICK, MAGNIFER
        }
    }

    public class Device
    {
        public Device(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The name is set only by the constructor.
        /// </summary>
        public string Name { get; private set; }

        public string DeviceID { get; set; }

        /// <summary>
        /// The WPF window that this device belongs to; it can be reassigned at any time.
        /// </summary>
        public Window Owner { get; set; }
    }

    public class UltimatePresenter : Device
    {
        public UltimatePresenter(string name) : base(name)
        {
        }
    }

    /// <summary>
    /// With no named members, this enum's only named value is its default of zero; any other value
    /// has to come from a cast.
    /// </summary>
    public enum DeviceConnectedStatus : int
    {
    }

    public class Screencurect
    {
        public RECT curscrnrect;

        public Screencurect()
        {
        }
    }
}
