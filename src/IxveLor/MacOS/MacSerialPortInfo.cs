using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using PrivoNex.USB.Ports;
using ToolBox.Bridge;

namespace IxveLor.MacOS;

/// <summary>
/// Extracts serial port information for connected devices on the macOS platform. Uses the ioreg bash tool
/// </summary>
public class MacSerialPortInfo
{
    /// <summary>
    /// Extracts the list of serial port information for all the connected USB serial ports on the computer
    /// </summary>
    /// <returns>The USB serial ports found.</returns>
    public static List<UsbSerialPortInfo> GetPortInfo()
    {
        ShellConfigurator sh = new ShellConfigurator(BridgeSystem.Bash);

        // -r with -c IOUSBHostDevice limits the output to the subtrees rooted at USB host devices,
        // and -l prints their properties, which the parser needs for idVendor, idProduct and
        // IOCalloutDevice.
        var text = sh.Term("ioreg -r -c IOUSBHostDevice -l");

        return (ParseIoreg(text.stdout));
    }

    /// <summary>
    /// Builds the port list from ioreg's output: each USB device is a tree that starts with "+-o" in the first
    /// column, its own properties first, its serial ports (IOCalloutDevice) further down the tree.
    /// </summary>
    private static List<UsbSerialPortInfo> ParseIoreg(string text)
    {
        List<UsbSerialPortInfo> info = new List<UsbSerialPortInfo>();
        Dictionary<string, string> values = new Dictionary<string, string>();
        bool inDevice = false;

        foreach (var line in text.Split('\n'))
        {
            // Only a line whose first column is "+-o" starts a new device. The previous device's
            // values are dropped, so a port is never paired with another device's ids.
            if (line.StartsWith("+-o", StringComparison.Ordinal))
            {
                values.Clear();
                inDevice = true;
            }
            else if (line.Contains("+-o") && line.Contains("<class IOUSBHostDevice"))
            {
                // A device behind a hub: ioreg lists it again as a tree of its own.
                inDevice = false;
            }

            // Quotes are optional so unquoted numbers match too. Convert.ToUInt16 below parses
            // them as decimal and throws on anything else.
            var match = Regex.Match(line, "\"(idVendor|idProduct|USB Product Name|IOCalloutDevice)\" = \"?([^\"]*)\"?");
            if (!inDevice || !match.Success) { continue; }

            string key = match.Groups[1].Value;
            string value = match.Groups[2].Value.Trim();

            if (key == "IOCalloutDevice")
            {
                // A callout device seen before both ids is skipped. Several callout devices under
                // one device each add a port with the same ids.
                if (values.ContainsKey("idVendor") && values.ContainsKey("idProduct"))
                {
                    ushort vid = Convert.ToUInt16(values["idVendor"]);
                    ushort pid = Convert.ToUInt16(values["idProduct"]);
                    values.TryGetValue("USB Product Name", out string? description);

                    info.Add(new UsbSerialPortInfo(vid, pid, value, description ?? ""));
                }
            }
            else if (!values.ContainsKey(key))
            {
                values[key] = value;
            }
        }

        return (info);
    }
}
