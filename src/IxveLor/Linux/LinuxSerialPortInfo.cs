using System;
using System.IO.Ports;
using System.Collections.Generic;

using ToolBox.Bridge;

namespace PrivoNex.USB.Ports.Linux;

/// <summary>
/// Extracts serial port information for connected devices on the Linux platform. Uses the udevadm bash tool
/// </summary>

public class LinuxSerialPortInfo
{
    /// <summary>
    /// Extracts the list of serial port information for all the connected serial ports on the computer
    /// </summary>
    /// <returns></returns>
    public static List<UsbSerialPortInfo> GetPortInfo()
    {
        List<UsbSerialPortInfo> info= new List<UsbSerialPortInfo>();

        ShellConfigurator sh = new ShellConfigurator(BridgeSystem.Bash);

        var portNames = SerialPort.GetPortNames();

        foreach(var p in portNames)
        {
            // Wraps the port name in single quotes and turns each embedded quote into '\'' so bash
            // hands the name to udevadm as one literal argument.
            var quoted = "'" + p.Replace("'", "'\\''") + "'";
            var cmd = $"udevadm info --query=all --name {quoted}"; 

            var text = sh.Term(cmd);

            var linfo = new LinuxUsbInfo(text.stdout);

            var spi = linfo.GetUsbSerialPortInfo();

            // Ports that yield no USB serial info are left out of the returned list.
            if(spi!=null) info.Add(spi);
        }
                
        return info;
    }
}
