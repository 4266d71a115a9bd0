/*
 * Holds one immutable dome status snapshot, built either by parsing a controller status line or
 * from values the demo dome supplies. Trailing optional fields are nullable and stay null when a
 * parsed line is too short to hold them.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Pellefen.Core;

public class DroData
{
    /// <summary>
    /// Splits on whitespace and reads fields by position using en-US number rules, so a dot is the
    /// decimal separator on any machine. With fewer than 9 fields, every property keeps its
    /// default; a field that fails to convert throws from Convert.
    /// </summary>
    public DroData(string volatileCommandString)
    {
        var splitedData = volatileCommandString.Split();
        if (splitedData.Count() >= 9)
        {
            Angle = Convert.ToDouble(splitedData[0], new CultureInfo("en-US"));
            DomeState = (DomeState)Convert.ToInt32(splitedData[1], new CultureInfo("en-US"));
            Sidereal = Convert.ToDouble(splitedData[2], new CultureInfo("en-US"));
            TargetAngle = Convert.ToDouble(splitedData[3], new CultureInfo("en-US"));
            Direction = (Direction)Convert.ToByte(splitedData[4], new CultureInfo("en-US"));
            ShutterState = (ShutterState)Convert.ToInt32(splitedData[5], new CultureInfo("en-US"));

            // "-1" marks an absent shutter percent, which then stays 0.
            if (splitedData[6] != "-1")
            {
                // Percent, voltage, current and temperature arrive in thousandths, so "14400"
                // becomes 14.4.
                ShutterPercent = Convert.ToDouble(splitedData[6], new CultureInfo("en-US")) / 1000;
            }

            ShutterVoltage = Convert.ToDouble(splitedData[7], new CultureInfo("en-US")) / 1000;
            ShutterCurrent = Convert.ToDouble(splitedData[8], new CultureInfo("en-US")) / 1000;

            // Fields 9 to 11 are taken only together, so a line of 10 or 11 fields sets none of
            // them; 13 and 14 fields add relay state and dome error in turn.
            if (splitedData.Count() >= 12)
            {
                EncoderCount = Convert.ToInt32(splitedData[9], new CultureInfo("en-US"));
                ShutterTemperature = Convert.ToInt32(splitedData[10], new CultureInfo("en-US")) / 1000d;
                ShutterAccCharge = Convert.ToInt32(splitedData[11], new CultureInfo("en-US"));
            }

            if (splitedData.Count() >= 13)
            {
                RelayState = (RelayState)Convert.ToInt32(splitedData[12], new CultureInfo("en-US"));
            }

            if (splitedData.Count() >= 14)
            {
                DomeError = (DomeError)Convert.ToUInt32(splitedData[13], new CultureInfo("en-US")) ;
            }
        }
    }

    /// <summary>
    /// Stores the values as given, except shutterPercent, which is divided by 1000 the same way as
    /// the parsed field.
    /// </summary>
    public DroData(double angle, DomeState domeState, double sidereal, double targetAngle, Direction direction,
        ShutterState shutterState, ushort shutterPercent, double shutterVoltage, double shutterCurrent,
        int? encoderCount, double? shutterTemperature, int? shutterAccCharge, RelayState? relayState, DomeError? domeError)
    {
        Angle = angle;
        DomeState = domeState;
        Sidereal = sidereal;
        TargetAngle = targetAngle;
        Direction = direction;
        ShutterState = shutterState;
        ShutterPercent = shutterPercent / 1000d;
        ShutterVoltage = shutterVoltage;
        ShutterCurrent = shutterCurrent;
        EncoderCount = encoderCount;
        ShutterTemperature = shutterTemperature;
        ShutterAccCharge = shutterAccCharge;
        RelayState = relayState;
        DomeError = domeError;
    }

    public double Angle { get; }
    public DomeState DomeState { get; }
    public double Sidereal { get; }
    public double TargetAngle { get; }
    public Direction Direction { get; }
    public ShutterState ShutterState { get; }
    public double ShutterPercent { get; }
    public double ShutterVoltage { get; }
    public double ShutterCurrent { get; }
    public int? EncoderCount { get; }
    public double? ShutterTemperature { get; }
    public int? ShutterAccCharge { get; }
    public RelayState? RelayState { get; }
    public DomeError? DomeError { get; }
}
