using System;
using System.Linq;

namespace PrivoNex.USB.Ports;
/// <summary>
/// This interface is used to manipulate the response coming from the remote device. It aslo supports implementing
/// a "fake" remote device for unit testing.
/// </summary>
public interface IResponseConverter
{
    /// <summary>
    /// The original string sent to the converter.
    /// </summary>
    string InputString { get; set; }
    /// <summary>
    /// Was the device returned an error?
    /// </summary>
    bool IsError { get; }
    /// <summary>
    /// Returns an error code based on what the device returned. -1 is
    /// no error from the device.
    /// </summary>
    int ErrorCode { get; }
    /// <summary>
    /// Returns true if the response was an acknowledgment. Otherwise false.
    /// </summary>
    bool IsAcknowledge { get; }
    /// <summary>
    /// Gets the number of arguments parsed.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Gets the argument as a T.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <param name="argument">The argument to convert.</param>
    /// <returns>The returned type value.</returns>
    T GetArgument<T>(int argument);
    /// <summary>
    /// Gets the next argument.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <returns>The current argument as type T.</returns>
    T GetNextArgument<T>();
    /// <summary>
    /// Gets all the arguments as type T.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <returns>An array of all arguments as type T.</returns>
    T[] GetArray<T>();
    /// <summary>
    /// Gets an argument as a hexidecimal value.
    /// </summary>
    /// <param name="argument">The argument to convert.</param>
    /// <returns>A hex argument as an unsigned 32.</returns>
    uint GetHex(int argument);
    /// <summary>
    /// Gets the hex value of the next argument.
    /// </summary>
    /// <returns>The current argument as a hex value in UInt32.</returns>
    uint GetNextHex();
    /// <summary>
    /// Gets an argument as a byte array.
    /// </summary>
    /// <param name="argument">The argument to convert.</param>
    /// <returns>The current argument as byte array.</returns>
    byte[] GetHexArray(int argument);
}
