using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Reflection;

#nullable enable

namespace PrivoNex.USB.Ports;

/// <summary>
/// Contains a collection of extension methods for various types.
/// </summary>
public static class ExtensionMethods
{
    /// <summary>
    /// Converts a byte array to a hexadecimal string.
    /// </summary>
    /// <param name="array">The byte array to convert.</param>
    /// <returns>The hexadecimal string representation of the byte array.</returns>
    public static string ToHexString(this byte[] array)
    {
        var hex = new System.Text.StringBuilder();
        for (int i = 0; i < array.Length; ++i)
        {
            // Two uppercase digits per byte: { 0x0A, 0xFF } gives "0AFF", and an empty array gives
            // "".
            hex.AppendFormat("{0:X2}", array[i]);
        }
        return hex.ToString();
    }

    /// <summary>
    /// Converts a hexadecimal character to its integer value.
    /// </summary>
    /// <param name="hex">The hexadecimal character.</param>
    /// <returns>The integer value of the hexadecimal character.</returns>
    /// <exception cref="System.ArgumentException">Thrown when the character is not a valid hexadecimal character.</exception>
    private static int GetHexVal(char hex)
    {
        int val = hex;
        // Character codes 48 to 57 are '0' to '9', so '7' (55) gives 7.
        if ((val > 47) && (val < 58)) //0-9
        {
            return (val - 48);
        }

        if ((val > 64) && (val < 71)) //A-F
        {
            // 'A' is 65, so 65 - 55 = 10.
            return (val - 55);
        }

        if ((val > 96) && (val < 103)) //a-f
        {
            // 'a' is 97, so 97 - 87 = 10. Lowercase and uppercase digits give the same value.
            return (val - 87);
        }

        throw new ArgumentException("char not a hex value");
    }

    /// <summary>
    /// Converts a hexadecimal string to a byte array.
    /// </summary>
    /// <param name="hex">The hexadecimal string.</param>
    /// <returns>The byte array representation of the hexadecimal string.</returns>
    /// <exception cref="System.ArgumentException">Thrown when the hexadecimal string has an odd number of characters.</exception>
    public static byte[] HexToByteArray(this string hex)
    {
        // An odd length is rejected before any parsing. An empty string gives an empty array.
        if (hex.Length % 2 == 1)
        {
            throw new System.ArgumentException
                        ("Cannot have an odd number of digits");
        }
        byte[] raw = new byte[hex.Length >> 1];

        for (int ctr = 0; ctr < (hex.Length >> 1); ++ctr)
        {
            // The even index gives the high nibble and the odd index the low one: "1F" gives (1 <<
            // 4) + 15 = 31. Any non-hex character throws ArgumentException.
            raw[ctr] = (byte)((GetHexVal(hex[ctr << 1]) << 4) + (GetHexVal(hex[(ctr << 1) + 1])));
        }
        return raw;
    }

    /// <summary>
    /// Returns the description of an enum value.
    /// <para>
    /// To use this the enum must have a DescriptionAttribute that contains the desired description.
    /// If no description present, the caller is returned.
    /// </para>
    /// </summary>
    /// <param name="value">The enum.</param>
    /// <returns>The description of the Enum.</returns>
    public static string? ToDescription(this Enum value)
    {
        // A combined or undefined value has no field with the name ToString gives, so null is
        // returned.
        FieldInfo? fi = value.GetType().GetField(value.ToString());

        if (fi is null) return (null);

        DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), true);

        if (attributes != null && attributes.Length > 0)
        {
            // With several attributes, only the first is used.
            return attributes[0].Description;
        }

        return value.ToString();
    }

    /// <summary>
    /// Converts a boolean to a device string.
    /// </summary>
    /// <param name="value">The boolean value to convert.</param>
    /// <returns>The device string representation of the boolean value.</returns>
    public static string ToDeviceString(this bool value)
    {
        return value ? "1" : "0";
    }

    /// <summary>
    /// Converts an sbyte to a device string.
    /// </summary>
    /// <param name="value">The sbyte value to convert.</param>
    /// <returns>The device string representation of the sbyte value.</returns>
    public static string ToDeviceString(this sbyte value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a byte to a device string.
    /// </summary>
    /// <param name="value">The byte value to convert.</param>
    /// <returns>The device string representation of the byte value.</returns>
    public static string ToDeviceString(this byte value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a short to a device string.
    /// </summary>
    /// <param name="value">The short value to convert.</param>
    /// <returns>The device string representation of the short value.</returns>
    public static string ToDeviceString(this short value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a ushort to a device string.
    /// </summary>
    /// <param name="value">The ushort value to convert.</param>
    /// <returns>The device string representation of the ushort value.</returns>
    public static string ToDeviceString(this ushort value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts an int to a device string.
    /// </summary>
    /// <param name="value">The int value to convert.</param>
    /// <returns>The device string representation of the int value.</returns>
    public static string ToDeviceString(this int value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a uint to a device string.
    /// </summary>
    /// <param name="value">The uint value to convert.</param>
    /// <returns>The device string representation of the uint value.</returns>
    public static string ToDeviceString(this uint value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a long to a device string.
    /// </summary>
    /// <param name="value">The long value to convert.</param>
    /// <returns>The device string representation of the long value.</returns>
    public static string ToDeviceString(this long value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a ulong to a device string.
    /// </summary>
    /// <param name="value">The ulong value to convert.</param>
    /// <returns>The device string representation of the ulong value.</returns>
    public static string ToDeviceString(this ulong value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a float to a device string.
    /// </summary>
    /// <param name="value">The float value to convert.</param>
    /// <returns>The device string representation of the float value.</returns>
    public static string ToDeviceString(this float value)
    {
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a double to a device string.
    /// </summary>
    /// <param name="value">The double value to convert.</param>
    /// <returns>The device string representation of the double value.</returns>
    public static string ToDeviceString(this double value)
    {
        // The fixed culture keeps '.' as the decimal point and '-' as the sign, so the device gets
        // the same text on every machine.
        return value.ToString(new CultureInfo("en-US"));
    }

    /// <summary>
    /// Clamps a double value to a specified range.
    /// </summary>
    /// <param name="value">The double value to clamp.</param>
    /// <param name="min">The minimum value of the range.</param>
    /// <param name="max">The maximum value of the range.</param>
    /// <returns>The clamped value.</returns>
    public static double Clip(this double value, double min, double max)
    {
        // NaN fails both comparisons and is returned unchanged.
        if (value < min)
        {
            value = min;
        }
        else if (value > max)
        {
            value = max;
        }
        return (value);
    }

    /// <summary>
    /// Converts degrees to radians.
    /// </summary>
    /// <param name="deg">The angle in degrees.</param>
    /// <returns>The angle in radians.</returns>
    public static double DegreesToRadians(this double deg)
    {
        return (deg * (Math.PI / 180.0d));
    }

    /// <summary>
    /// Converts radians to degrees.
    /// </summary>
    /// <param name="rad">The angle in radians.</param>
    /// <returns>The angle in degrees.</returns>
    public static double RadiansToDegrees(this double rad)
    {
        return (rad * (180.0d / Math.PI));
    }

    /// <summary>
    /// Determines whether a double value is within a specified range.
    /// </summary>
    /// <param name="value">The double value to check.</param>
    /// <param name="min">The minimum value of the range.</param>
    /// <param name="max">The maximum value of the range.</param>
    /// <returns>True if the value is within the range; otherwise, false.</returns>
    public static bool InRange(this double value, double min, double max)
    {
        // Both bounds are inclusive. NaN fails both tests and so counts as in range.
        if (value < min)
        {
            return (false);
        }
        if (value > max)
        {
            return (false);
        }
        return (true);
    }


    /// <summary>
    /// Uses every defined value, including combined ones, as possible parts.
    /// </summary>
    public static IEnumerable<Enum> GetFlags(this Enum value) =>
        GetFlags(value, Enum.GetValues(value.GetType()).Cast<Enum>().ToArray());

    /// <summary>
    /// Uses only the single-bit values, so combined values are broken into single flags.
    /// </summary>
    public static IEnumerable<Enum> GetIndividualFlags(this Enum value) =>
        GetFlags(value, GetFlagValues(value.GetType()).ToArray());

    private static IEnumerable<Enum> GetFlags(Enum value, Enum[] values)
    {
        ulong bits = Convert.ToUInt64(value);
        var results = new List<Enum>();
        // Enum.GetValues sorts by magnitude, so walking down lets a combined value take its bits
        // before its single flags. With A = 1, B = 2 and AB = 3, the value 3 gives only AB.
        for (int i = values.Length - 1; i >= 0; i--)
        {
            ulong mask = Convert.ToUInt64(values[i]);
            // A zero value matches any bits, so it is never added as a part.
            if (i == 0 && mask == 0L)
                break;
            if ((bits & mask) == mask)
            {
                results.Add(values[i]);
                bits -= mask;
            }
        }
        // Bits that no defined value covers give an empty sequence, not a partial list.
        if (bits != 0L)
            return Enumerable.Empty<Enum>();
        // Reversed so the parts come out in ascending order.
        if (Convert.ToUInt64(value) != 0L)
            return results.Reverse<Enum>();
        // Reached only when the value is zero. Gives the enum's zero member if it has one,
        // otherwise nothing.
        if (bits == Convert.ToUInt64(value) && values.Length > 0 && Convert.ToUInt64(values[0]) == 0L)
            return values.Take(1);
        return Enumerable.Empty<Enum>();
    }

    private static IEnumerable<Enum> GetFlagValues(Type enumType)
    {
        ulong flag = 0x1;
        foreach (var value in Enum.GetValues(enumType).Cast<Enum>())
        {
            ulong bits = Convert.ToUInt64(value);
            if (bits == 0L)
                continue; // skip the zero value
            while (flag < bits) flag <<= 1;
            if (flag == bits)
                yield return value;
        }
    }

    /// <summary>
    /// Counts the number of bits set in a uint value.
    /// </summary>
    /// <param name="value">The uint value.</param>
    /// <returns>The number of bits set in the uint value.</returns>
    public static uint UInt32BitCount(this uint value)
    {
        // magic is here
        value -= ((value >> 1) & 0x55555555);
        // Each 2-bit field first holds the count of its own two bits, then each 4-bit field holds
        // the sum of a pair of those fields.
        value = (value & 0x33333333) + ((value >> 2) & 0x33333333);
        // This adds nibbles into per-byte counts. Multiplying by 0x01010101 sums all four bytes
        // into the top byte, and the shift by 24 reads it out. 0xFF gives 8 and 0xFFFFFFFF gives
        // 32. The product may overflow, hence unchecked.
        return unchecked(((value + (value >> 4) & 0xF0F0F0F) * 0x1010101) >> 24);
    }


}
