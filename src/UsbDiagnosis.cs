using System;
using System.Collections.Generic;
using System.Management;

namespace MatchSnap
{
    // Explains why a tablet plugged in over USB is not reachable: without this
    // check a missing driver or disabled USB debugging looks the same as
    // "nothing is plugged in".
    public static class UsbDiagnosis
    {
        public const string DriverMissing =
            "tablet found on USB, but its driver is missing: install " +
            "\"Samsung Android USB Driver\" (developer.samsung.com/android-usb-driver), " +
            "then unplug and plug in again";
        public const string DebuggingOff =
            "tablet found on USB, but USB debugging is off on it " +
            "(Settings > Developer options > USB debugging)";

        public struct Device
        {
            public string Id;
            public string Name;
            public uint Error;
            public Device(string id, string name, uint error)
            { Id = id; Name = name; Error = error; }
        }

        // Classify one snapshot of Win32_PnPEntity rows (USB*-prefixed DeviceIDs).
        //  - a Samsung or ADB device with an error code: the driver did not bind
        //  - a Samsung device (VID_04E8&PID_68xx) with NO adb interface:
        //    debugging is off
        public static string Classify(IEnumerable<Device> devices)
        {
            bool sawSamsung = false, sawAdb = false;
            foreach (var d in devices)
            {
                // A missing ID or name becomes empty, so it matches nothing.
                string id = (d.Id ?? "").ToUpperInvariant();
                string name = (d.Name ?? "").ToUpperInvariant();
                bool samsung = id.Contains("VID_04E8&PID_68");
                // This is detected by display name, not ID, and any name containing ANDROID also
                // counts.
                bool adb = name.Contains("ADB") || name.Contains("ANDROID");
                // A driver error ends the scan at once and takes precedence over the debugging-off
                // result.
                if ((samsung || adb) && d.Error != 0) return DriverMissing;
                if (samsung) sawSamsung = true;
                if (adb) sawAdb = true;
            }
            // DebuggingOff needs a matching-ID device and no ADB-named device anywhere in the
            // snapshot. An empty snapshot gives null.
            return sawSamsung && !sawAdb ? DebuggingOff : null;
        }

        // The live check; null when nothing conclusive (e.g. WMI unavailable).
        public static string Check()
        {
            // Any WMI failure is reported as null, the same as an inconclusive snapshot.
            try
            {
                var devs = new List<Device>();
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                    "WHERE PNPDeviceID LIKE 'USB%'"))
                using (var rows = s.Get())
                    foreach (ManagementBaseObject o in rows)
                        using (o)
                        {
                            // A missing error code is read as 0, meaning no error.
                            var code = o["ConfigManagerErrorCode"];
                            devs.Add(new Device(
                                o["PNPDeviceID"] as string,
                                o["Name"] as string,
                                code == null ? 0u : Convert.ToUInt32(code)));
                        }
                return Classify(devs);
            }
            catch { return null; }
        }
    }
}
