/*
 * Holds the USB vendor and product ids, port name and description of one serial port, opens a
 * SerialBasicConnection to it, and hands port discovery to the Windows, macOS or Linux enumerator
 * for the running system.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO.Ports;

using IxveLor.MacOS;
using PrivoNex.USB.Ports.Linux;
using IxveLor.Windows;

namespace PrivoNex.USB.Ports;

public class UsbSerialPortInfo
{
    public UsbSerialPortInfo(UInt16 vendorId, UInt16 productId, string portName, string description)
    {
        VendorId = vendorId;
        ProductId = productId;
        PortName = portName;
        Description = description;
    }

    public UInt16 VendorId { get; private set; }

    public UInt16 ProductId { get; private set; }

    public string PortName { get; private set; }

    public string Description { get; private set; }

    public SerialBasicConnection GetSerialConnection(int baud)
    {
        // Configured as 8-bit-free defaults: no parity, one stop bit, carriage-return line ending,
        // 300/200 ms timeouts; SerialBasicConnection opens the port since it is still closed, so a
        // missing or busy port throws there.
        SerialPort port = new SerialPort(PortName)
        {
            BaudRate = baud,
            Parity = Parity.None,
            StopBits = StopBits.One,
            NewLine = "\r",
            ReadTimeout = 300,
            WriteTimeout = 200
        };

        return (new SerialBasicConnection(port));
    }

    public override string ToString()
    {
        // Ids print as four uppercase hex digits, e.g. 1027 and 24577 give "0403:6001".
        return ($"{PortName} - {Description} - {VendorId:X4}:{ProductId:X4}");
    }

    public static List<UsbSerialPortInfo> GetPortInfo()
    {
        List<UsbSerialPortInfo> info;

        if(OperatingSystem.IsWindows())
        {
            info = WindowsSerialPortInfo.GetPortInfo();
        }
        else if(OperatingSystem.IsMacOS())
        {
            info = MacSerialPortInfo.GetPortInfo();
        }
        else if(OperatingSystem.IsLinux())
        {
            info = LinuxSerialPortInfo.GetPortInfo();
        }
        else
        {
            // Any other platform throws rather than returning an empty list.
            throw(new System.NotImplementedException("Operating system not supported"));
        }

        return (info);
    }

}
