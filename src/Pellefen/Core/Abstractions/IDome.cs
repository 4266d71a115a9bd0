#nullable enable
using PrivoNex.USB.Ports;
using System;

namespace Pellefen.Core
{
    /// <summary>
    /// Extends IDisposable, so callers should dispose each instance, or wrap it in using, when
    /// finished.
    /// </summary>
    public interface IDome : IDisposable
    {
        /// <summary>
        /// All three events are nullable and stay null with no subscribers, so implementations must
        /// null-check, for example with ?.Invoke, before raising.
        /// </summary>
        public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        public event EventHandler<DroDataEventArgs>? NewDroData;

        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        /// <summary>
        /// The current <see cref="DroData"/>, containing all the information about the dome.
        /// </summary>
        public DroData DroData { get; }

        /// <summary>
        /// Gets the firmware version of the connected dome controller.
        /// </summary>
        public double Version { get; }

        /// <summary>
        /// Gets the hardware serial number.
        /// </summary>
        public string Serial { get; }

        /// <summary>
        /// Gets the Unique ID on the controller.
        /// </summary>
        public string UID { get; }

        /// <summary>
        /// Gets the Hardware Revision Number
        /// </summary>
        public string HWRev { get; }

        /// <summary>
        ///Sets or Gets the Dome Encoders Home Angle.
        /// </summary>
        public double HomeAngle { get; set; }

        /// <summary>
        /// Sets or Gets the Dome Encoders Park Angle.
        /// </summary>
        public double ParkAngle { get; set; }

        /// <summary>
        /// Sets or Gets the Dome encoders Pulses Per Revolution.
        /// </summary>
        public double EncRev { get; set; }

        /// <summary>
        /// Sets or Gets the Shutter encoders Pulses Per Blade Degree. 
        /// </summary>
        public double EncBlade { get; set; }

        /// <summary>
        /// Sets or Gets the Dome encoders Pulses Per Wheel Rev.
        /// </summary>
        public double EncWheel { get; set; }

        /// <summary>
        /// Sets or Gets the Shutter timeout value. (the automatic Low Power mode for Bluetooth).
        /// </summary>
        public byte ShutterTimeout { get; set; }

        /// <summary>
        /// Sets or gets the Dome Bluetooth Bond setting (is in persistent memory)
        /// </summary>
        public bool BluetoothBond { get; set; }

        /// <summary>
        /// Sets or gets the Dome Auto Open for Relay operation
        /// </summary>
        public bool RelayAutoOpen { get; set; }

        /// <summary>
        /// Sets or Gets the Dome Relay output polarity
        /// </summary>
        public bool RelayPolarity { get; set; }

        /// <summary>
        /// Sets or gets the Dome Relay Auto Activate when moving
        /// </summary>
        public bool RelayWhenMoving { get; set; }

        /// <summary>
        /// Sets or gets the Domes Relay Activation Delay value
        /// </summary>
        public byte RelayDelay { get; set; }

        public void ClearRelay();

        /// <summary>
        /// Tells the dome to rotate to the given azimuthal angle.
        /// </summary>
        /// <param name="angle">The azimuth angle to rotate the dome to.</param>
        public void GoToAngle(double angle);

        /// <summary>
        /// Callers that pass this as a named argument depend on the spelling siderial.
        /// </summary>
        public void RotateAtSpeed(double siderial);

        /// <summary>
        /// The commands from here on all return void, so completion or failure has to be observed
        /// afterwards, not from the call.
        /// </summary>
        public void RotateLeft();

        public void RotateRight();

        public void RotateStop();

        public void FindHome();

        public void Park();

        /// <summary>
        /// Stop and RotateStop are separate members. Every implementation must provide both, and
        /// neither is declared as an alias of the other.
        /// </summary>
        public void Stop();

        public void Open();

        /// <summary>
        /// Tells the dome to start closing the shutter.
        /// </summary>
        public void Close();

        public void Calibrate();

        public void RestoreToInstall();
    }
}
