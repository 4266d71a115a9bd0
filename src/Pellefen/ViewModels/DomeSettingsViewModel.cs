/*
 * Holds an editable copy of a dome's settings for the settings window. The constructor copies the
 * dome's values into fields, and the properties change only those fields. Nothing reaches the dome
 * until Apply writes back each value that differs from the dome's current one. The theme flag is
 * the exception: it goes to global preferences as soon as it changes, and Apply ignores it.
 * Version, Serial and UID are read from the dome on every get.
 */
using Avalonia.Metadata;
using Pellefen.Core;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using static Serilog.Log;

namespace Pellefen.ViewModels
{
    public class DomeSettingsViewModel : ViewModelBase
    {
        #region Internal Variables

        IDome _Dome;

        // Settings
        double _HomeAngle;
        double _ParkAngle;
        bool _RelayAutoOpen;
        bool _RelayPolarity;
        bool _RelayWhenMoving;
        byte _RelayDelay;
        bool _BluetoothBond;
        byte _ShutterTimeout;

        // Interface
        bool _LightTheme;
        #endregion

        #region Constructor

        /// <summary>
        /// Uses a DemoDome, loaded the same way as a real one.
        /// </summary>
        public DomeSettingsViewModel()
        {
            // Prepare our demo dome
            _Dome = new Core.DemoDome();
            LoadCurrentSettingsFromDome();
            CalibrateCommand = ReactiveUI.ReactiveCommand.Create(Calibrate);
        }

        public DomeSettingsViewModel(IDome dome)
        {
            // Just store the reference
            _Dome = dome;
            LoadCurrentSettingsFromDome();
            CalibrateCommand = ReactiveUI.ReactiveCommand.Create(Calibrate);
        }
        #endregion

        #region Public Properties

        public string Version
        {
            get => _Dome.Version.ToString();
        }

        public string Serial
        {
            get => _Dome.Serial;
        }

        public string UID
        {
            get => _Dome.UID;
        }

        /// <summary>
        /// Text that does not parse keeps the last good value and throws the exception from
        /// DataValidationHelper.NotANumber. Apply would then send that earlier value.
        /// </summary>
        [DependsOn(nameof(DataValidationHelper))]
        public string HomeAngle
        {
            get => _HomeAngle.ToString();
            set {
                if(double.TryParse(value, out double r))
                {
                    _HomeAngle = r;
                    // This raises even when the parsed value equals the old one, unlike the
                    // RaiseAndSetIfChanged properties.
                    this.RaisePropertyChanged(nameof(HomeAngle));
                }
                else
                {
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        [DependsOn(nameof(DataValidationHelper))]
        public string ParkAngle
        {
            get => _ParkAngle.ToString();
            set {
                if (double.TryParse(value, out double r))
                {
                    _ParkAngle = r;
                    this.RaisePropertyChanged(nameof(ParkAngle));
                }
                else
                {
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public bool RelayAutoOpen
        {
            get => _RelayAutoOpen;
            set => this.RaiseAndSetIfChanged(ref _RelayAutoOpen, value);
        }

        public bool RelayPolarity
        {
            get => _RelayPolarity;
            set => this.RaiseAndSetIfChanged(ref _RelayPolarity, value);
        }

        public bool RelayWhenMoving
        {
            get => _RelayWhenMoving;
            set => this.RaiseAndSetIfChanged(ref _RelayWhenMoving, value);
        }

        [DependsOn(nameof(DataValidationHelper))]
        public byte RelayDelay
        {
            get => _RelayDelay;
            set => this.RaiseAndSetIfChanged(ref _RelayDelay, value);
        }

        public bool BluetoothBond
        {
            get => _BluetoothBond;
            set => this.RaiseAndSetIfChanged(ref _BluetoothBond, value);
        }

        /// <summary>
        /// Parsed as a byte, so only whole numbers from 0 to 255 pass. For example, 300 or 2.5
        /// fails and leaves the previous timeout.
        /// </summary>
        [DependsOn(nameof(DataValidationHelper))]
        public string ShutterTimeout
        {
            get => _ShutterTimeout.ToString();
            set {
                if(byte.TryParse(value, out byte r))
                {
                    _ShutterTimeout = r;
                    this.RaisePropertyChanged(nameof(ShutterTimeout));
                }
                else
                {
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public bool LightTheme
        {
            get => _LightTheme;
            set {
                if(value != _LightTheme)
                {
                    _LightTheme = value;
                    // Stored in preferences immediately, independent of Apply.
                    GlobalPreferences.Set<PellefenTheme>("Theme", value ? PellefenTheme.Light : PellefenTheme.Dark);
                    this.RaisePropertyChanged(nameof(LightTheme));
                }
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Set internal settings from the dome instance
        /// </summary>
        private void LoadCurrentSettingsFromDome()
        {
            // Takes a snapshot. Later changes on the dome do not reach these fields, because this
            // class subscribes to no dome events.
            _HomeAngle = _Dome.HomeAngle;
            _ParkAngle = _Dome.ParkAngle;
            _RelayAutoOpen = _Dome.RelayAutoOpen;
            _RelayPolarity = _Dome.RelayPolarity;
            _RelayWhenMoving = _Dome.RelayWhenMoving;
            _RelayDelay = _Dome.RelayDelay;
            _BluetoothBond = _Dome.BluetoothBond;
            _ShutterTimeout = _Dome.ShutterTimeout;

            // True only when the saved theme is Light; any other stored value shows as dark.
            _LightTheme = GlobalPreferences.Get<PellefenTheme>("Theme") == PellefenTheme.Light;
        }
        #endregion

        #region Commands

        public ReactiveUI.ReactiveCommand<Unit, Unit> CalibrateCommand { get; }

        private void Calibrate()
        {
            // Runs at once on the dome, unlike the settings that wait for Apply.
            _Dome.Calibrate();
        }
        #endregion

        #region Apply

        /// <summary>
        /// Apply our settings to the dome instance
        /// </summary>
        public void Apply()
        {
            // If the value has changed apply to the dome, which serialises any applicable
            // values to settings
            if (_HomeAngle != _Dome.HomeAngle)
            {
                // Comparing first means settings left as loaded cause no setter call on the dome.
                // Each setting is compared and written on its own.
                _Dome.HomeAngle = _HomeAngle;
            }
            if (_ParkAngle != _Dome.ParkAngle)
            {
                _Dome.ParkAngle = _ParkAngle;
            }
            if (_RelayAutoOpen != _Dome.RelayAutoOpen)
            {
                _Dome.RelayAutoOpen = _RelayAutoOpen;
            }
            if (_RelayPolarity != _Dome.RelayPolarity)
            {
                _Dome.RelayPolarity = _RelayPolarity;
            }
            if (_RelayWhenMoving != _Dome.RelayWhenMoving)
            {
                _Dome.RelayWhenMoving = _RelayWhenMoving;
            }
            if (_RelayDelay != _Dome.RelayDelay)
            {
                _Dome.RelayDelay = _RelayDelay;
            }
            if (_BluetoothBond != _Dome.BluetoothBond)
            {
                _Dome.BluetoothBond = _BluetoothBond;
            }
            if (_ShutterTimeout != _Dome.ShutterTimeout)
            {
                _Dome.ShutterTimeout = _ShutterTimeout;
            }
        }
        #endregion
    }
}
