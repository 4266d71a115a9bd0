using System;
using System.Globalization;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Used to manipulate device responses.
/// </summary>
public class ResponseConverter : IResponseConverter
{
    /// <summary>
    /// Create a converter with the passed string.
    /// </summary>
    /// <param name="input">The string from the device that needs to be parsed.</param>
    public ResponseConverter(string input)
    {
        _InputString = input;
        _Split = Array.Empty<string>();
        _NextArgument = 0;
        Process();
    }

    /// <summary>
    /// The original string sent to the converter.
    /// </summary>
    public string InputString
    {
        get => _InputString;
        set
        {
            _InputString = value;
            // Reading restarts at the first argument of the new input.
            _NextArgument = 0;
            Process();
        }
    }

    /// <summary>
    /// Returns an error code based on what the device returned. -1 is
    /// no error from the device.
    /// </summary>
    public int ErrorCode => _ErrorCode;

    /// <summary>
    /// Was the device returned an error?
    /// </summary>
    public bool IsError => ErrorCode > 0;

    /// <summary>
    /// Returns true if the response was an acknowledgment. Otherwise false.
    /// </summary>
    public bool IsAcknowledge => _Acknowledge;

    /// <summary>
    /// Gets the number of arguments parsed.
    /// </summary>
    public int Count
    {
        get
        {
            if (_Split is null) { return (0); }
            return (_Split.Length);
        }
    }

    /// <summary>
    /// Returns the requested argument as type T.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <param name="argument">The argument to return.</param>
    /// <returns>The returned argument.</returns>
    public T GetArgument<T>(int argument)
    {
        Type comp = typeof(T);
        if (comp.Equals(typeof(bool)))
        {
            // A bool is read as a number, with non-zero meaning true. "true" or "false" throw
            // FormatException.
            return (T)(object)(Convert.ToUInt16(_Split[argument], new CultureInfo("en-US")) != 0);
        }
        else if (comp.Equals(typeof(string)))
        {
            return (T)(object)_Split[argument];
        }
        // en-US fixes the decimal separator to "." whatever the machine's culture.
        return (T)Convert.ChangeType(_Split[argument], typeof(T), new CultureInfo("en-US"));
    }

    /// <summary>
    /// Gets the next argument and advances the read position to the next argument.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <returns>The next argument.</returns>
    public T GetNextArgument<T>()
    {
        T value = GetArgument<T>(_NextArgument);
        // The position only advances after a successful conversion, so a failed read can be
        // retried with another type.
        ++_NextArgument;
        return (value);
    }

    /// <summary>
    /// Returns all arguments as type T.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <returns>The array of all arguments.</returns>
    public T[] GetArray<T>()
    {
        T[] array = new T[Count];
        for (int argument = 0; argument < Count; ++argument)
        {
            array[argument] = GetArgument<T>(argument);
        }
        return (array);
    }

    /// <summary>
    /// Gets the hex value of an argument.
    /// </summary>
    /// <param name="argument">The argument to convert to hex.</param>
    /// <returns>The unsigned integer value of the hex argument.</returns>
    public uint GetHex(int argument)
    {
        // HexNumber takes no "0x" prefix: "1F" gives 31, "0x1F" fails. Values above uint.MaxValue
        // also fail.
        if (uint.TryParse(_Split[argument], System.Globalization.NumberStyles.HexNumber, null, out uint result))
        {
            return (result);
        }
        throw (new FormatException("Argument is not a hex number"));
    }

    /// <summary>
    /// Gets the next argument as a hex argument and advances the read position to the next argument.
    /// </summary>
    /// <returns>The unsigned integer value of the hex argument.</returns>
    public uint GetNextHex()
    {
        uint value = GetHex(_NextArgument);
        ++_NextArgument;
        return (value);
    }

    /// <summary>
    /// Gets the hex values of an argument as a byte array.
    /// </summary>
    /// <param name="argument">The argument to convert to a byte array.</param>
    /// <returns>The byte array.</returns>
    public byte[] GetHexArray(int argument)
    {
        return (_Split[argument].HexToByteArray());
    }

    private void Process()
    {
        // An empty separator array splits on whitespace and keeps empty entries, so "1 2  3" gives
        // four entries, one of them empty.
        _Split = InputString.Split(Array.Empty<char>());
        // An error is "E," followed by a decimal code, e.g. "E,12" gives 12. A non-numeric code
        // makes Convert.ToInt32 throw here, in the constructor or the setter.
        if (InputString.StartsWith("E,", StringComparison.Ordinal))
        {
            string copy = InputString.Remove(0, 2);
            _ErrorCode = Convert.ToInt32(copy, new CultureInfo("en-US"));
            _Acknowledge = false;
        }
        else
        {
            // -1 marks no error. IsError tests > 0, so "E,0" is neither an error nor an
            // acknowledgment.
            _ErrorCode = -1;
            // Only the exact string "A" acknowledges. A trailing space or "\r" makes it false.
            if (InputString.Equals("A"))
            {
                _Acknowledge = true;
            }
            else
            {
                _Acknowledge = false;
            }
        }
    }

    private string _InputString;
    private string[] _Split;
    private int _ErrorCode;
    private bool _Acknowledge;
    private int _NextArgument;
}
