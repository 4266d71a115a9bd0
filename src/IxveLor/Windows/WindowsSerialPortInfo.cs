using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

using PrivoNex.USB.Ports;

namespace IxveLor.Windows;

/// <summary>
/// Extracts serial port information for connected devices on the Windows platform. Uses WMI (Win32_PnPEntity).
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsSerialPortInfo
{
    /// <summary>
    /// Extracts the list of serial port information for all the connected USB serial ports on the computer
    /// </summary>
    /// <returns>The USB serial ports found.</returns>
    public static List<UsbSerialPortInfo> GetPortInfo()
    {
        List<UsbSerialPortInfo> info = new List<UsbSerialPortInfo>();

        using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
            "SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'Ports'");

        using ManagementObjectCollection devices = searcher.Get();
        // Each device is disposed at the end of its iteration through the using on owned.
        foreach (ManagementObject device in devices)
        {
            using ManagementObject owned = device;
            // e.g. USB\VID_3592&PID_83E9\0001 (FTDI: FTDIBUS\VID_0403+PID_6001+A1B2C3\0000) and "USB Serial Device (COM3)"
            var ids = Regex.Match(device["PNPDeviceID"] as string ?? "", "VID_([0-9A-F]{4})[&+]PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            // The VID/PID pattern accepts both the "&" and "+" separators shown above. The port
            // name is the first "(COMn)" in Name.
            var port = Regex.Match(device["Name"] as string ?? "", @"\((COM\d+)\)");

            // Entries lacking either match, such as ports with no VID/PID in their id, are left
            // out.
            if (ids.Success && port.Success)
            {
                // Each id is exactly four hex digits, so the value always fits a ushort.
                ushort vid = Convert.ToUInt16(ids.Groups[1].Value, 16);
                ushort pid = Convert.ToUInt16(ids.Groups[2].Value, 16);

                info.Add(new UsbSerialPortInfo(vid, pid, port.Groups[1].Value, GetProductString(device)));
            }
        }

        return (info);
    }

    /// <summary>
    /// Gets the product string that the USB device reports, or the driver's description if it has none.
    /// </summary>
    private static string GetProductString(ManagementObject device)
    {
        // The fallback is the driver description, or empty when WMI has none.
        string description = device["Description"] as string ?? "";

        using ManagementBaseObject input = device.GetMethodParameters("GetDeviceProperties");
        // Only one key is requested, so only properties[0] is read below.
        input["devicePropertyKeys"] = new string[] { "DEVPKEY_Device_BusReportedDeviceDesc" };
        using ManagementBaseObject output = device.InvokeMethod("GetDeviceProperties", input, null);

        // Any missing piece (no output, no entries, no string, or an empty string) keeps the
        // fallback.
        if (output?["deviceProperties"] is ManagementBaseObject[] properties
            && properties.Length > 0
            && properties[0]["Data"] is string product
            && product.Length > 0)
        {
            description = product;
        }

        return (description);
    }
}
