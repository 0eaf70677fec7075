// Stand-in for the outside USBLib library (USB enumeration), which cannot be had here.
// It reads the Linux USB device tree: the folder named by USBLIB_DEVICES, else /sys/bus/usb/devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace USBLib
{
    public class USB
    {
        public class USBHub
        {
            public string HubInstanceID { get; set; }
            public string BcdDevice { get; set; }
        }

        public class USBDevice
        {
            public string DeviceInstanceID { get; set; }
        }

        /// <summary>
        /// The device tree folder; each subfolder holding idVendor and idProduct is a device.
        /// </summary>
        internal static string DevicesFolder
        {
            get { return Environment.GetEnvironmentVariable("USBLIB_DEVICES") ?? "/sys/bus/usb/devices"; }
        }

        /// <summary>
        /// Devices with bDeviceClass 09.
        /// </summary>
        public static List<USBHub> GetHubList()
        {
            return Devices()
                .Where(d => Read(d, "bDeviceClass") == "09")
                .Select(d => new USBHub { HubInstanceID = InstanceId(d), BcdDevice = Read(d, "bcdDevice") })
                .ToList();
        }

        public static List<USBDevice> GetConnectedDevices()
        {
            return Devices().Select(d => new USBDevice { DeviceInstanceID = InstanceId(d) }).ToList();
        }

        /// <summary>
        /// Device folders in folder-name order; a missing tree gives none.
        /// </summary>
        private static IEnumerable<string> Devices()
        {
            if (!Directory.Exists(DevicesFolder))
                return new string[0];
            return Directory.GetDirectories(DevicesFolder)
                .Where(d => File.Exists(Path.Combine(d, "idVendor")) && File.Exists(Path.Combine(d, "idProduct")))
                .OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal);
        }

        private static string InstanceId(string device)
        {
            return string.Format("USB\\VID_{0}&PID_{1}\\{2}", Read(device, "idVendor").ToUpper(),
                Read(device, "idProduct").ToUpper(), Path.GetFileName(device));
        }

        private static string Read(string device, string name)
        {
            string file = Path.Combine(device, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
    }
}
