using System;
using System.Text;
using System.Collections.Generic;

namespace PrivoNex.USB.Ports.Linux;
/// <summary>
/// Extracts serial port information from the udevadm command output about a serial port
/// </summary>
public class LinuxUsbInfo
{
    /// <summary>
    /// Keys are case-sensitive. A key that appears again replaces the earlier value.
    /// </summary>
    private Dictionary<string, string> _Values;


    /// <summary>
    /// Constructs a LinuxUsbInfo from the udevadm output text passed
    /// </summary>
    /// <param name="text"></param>
    public LinuxUsbInfo(string text)
    {
        _Values = new Dictionary<string, string>();
        
        ProcessText(text);
    }

    public string Name { get; private set; }

    public Dictionary<string,string> Values { get { return _Values;}}


    private void ProcessText(string text)
    {
        // Splits on "\n" only, so a "\r" in the text stays at the end of each name and value.
        var lines = text.Split("\n");

        foreach (var line in lines)
        {
            if (line.StartsWith("N"))
            {
                // Drops the first three characters, i.e. the letter, colon and space. Name stays
                // null if no such line is present.
                Name = line.Substring(3);
            }
            else if (line.StartsWith("E") && line.Contains('='))
            {
                int ix = line.IndexOf("=");
                // Only the first '=' splits the line, so a value may itself contain '='.
                string key = line.Substring(3,ix-3);
                string value = line.Substring(ix+1);

                _Values[key] = value;
            }
        }
    }

    public UsbSerialPortInfo? GetUsbSerialPortInfo()
    {
        UsbSerialPortInfo? portinfo = null;

        // All four keys must be present, otherwise null is returned.
        if(_Values.ContainsKey("ID_VENDOR_ID") 
            && _Values.ContainsKey("ID_MODEL_ID") 
            && _Values.ContainsKey("DEVNAME") 
            && _Values.ContainsKey("ID_USB_MODEL"))
        {
            // The ids are hexadecimal strings, parsed here as UInt16 values.
            ushort vid = Convert.ToUInt16(_Values["ID_VENDOR_ID"],16);
            // Parsed as base 16: "1a2b" gives 6699. Text that is not hex throws FormatException,
            // and anything above FFFF throws OverflowException.
            ushort pid = Convert.ToUInt16(_Values["ID_MODEL_ID"],16);
            string name = _Values["DEVNAME"];
            string description = _Values["ID_USB_MODEL"].Replace('_', ' '); // udev writes the product string's spaces as '_'

            portinfo = new UsbSerialPortInfo(vid,pid, name, description);
        }

        return portinfo;
    }

    public override string ToString()
    {
        StringBuilder output = new StringBuilder();

        output.AppendLine($"Name: {Name}");

        foreach (var kvp in _Values)
        {
            output.AppendLine($"\t{kvp.Key} = {kvp.Value}");
        }

        return output.ToString();
    }
}
