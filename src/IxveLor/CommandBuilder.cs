using System;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Builds a command line for the device: the command followed by its arguments, separated by spaces.
/// </summary>
public class CommandBuilder
{
    /// <summary>
    /// Starts a command line with the passed command.
    /// </summary>
    /// <param name="command">The command (e.g. "GO").</param>
    public CommandBuilder(string command)
    {
        // The line starts as the bare command. Each Add then appends one space and the argument,
        // so "GO" plus 5 and true gives "GO 5 1".
        _CommandToSend = command;
    }

    /// <summary>
    /// Gets the line to send to the device.
    /// </summary>
    public string CommandToSend => _CommandToSend;

    /// <summary>
    /// Appends a number argument.
    /// </summary>
    /// <param name="value">The argument.</param>
    public void Add(double value)
    {
        // ToDeviceString formats with a fixed en-US culture, so 1.5 is always sent as "1.5", never
        // as "1,5".
        Add(value.ToDeviceString());
    }

    /// <summary>
    /// Appends a byte argument.
    /// </summary>
    /// <param name="value">The argument.</param>
    public void Add(byte value)
    {
        Add(value.ToDeviceString());
    }

    /// <summary>
    /// Appends a boolean argument as 1 or 0.
    /// </summary>
    /// <param name="value">The argument.</param>
    public void Add(bool value)
    {
        Add(value.ToDeviceString());
    }

    /// <summary>
    /// Appends a text argument as it is.
    /// </summary>
    /// <param name="value">The argument.</param>
    public void Add(string value)
    {
        // Nothing is quoted or escaped, so a value that holds spaces reaches the device as several
        // arguments.
        _CommandToSend += " " + value;
    }

    private string _CommandToSend;
}
