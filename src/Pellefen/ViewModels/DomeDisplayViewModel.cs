/*
 * Mirrors the live state of one dome for the main window and turns button presses into dome calls.
 * Each DRO data event copies angle, rotation, shutter and state values into observable properties,
 * and whatever changes a source value also re-announces the flags derived from it. A home or park
 * angle change rescales that angle and reclassifies where park sits relative to home, which drives
 * the ParkAtHome, ParkCentre and ParkOffset flags. The goto angle and sidereal rate arrive as
 * text, are parsed in their setters and are read by the Goto and SetSidereal commands.
 */
using Avalonia.Metadata;
using Pellefen.Core;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

using Serilog;

namespace Pellefen.ViewModels
{
    public class DomeDisplayViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Source of every displayed value and target of every command; it is fixed at
        /// construction.
        /// </summary>
        private readonly IDome _Dome;
        private double _DisplayAngle;
        private double _HomeAngle;
        private double _ParkAngle;
        private Direction _Direction;
        private double _TargetAngle;
        private DomeState _DomeState;
        private ParkType _ParkType;
        private double _Sidereal;
        private ShutterState _ShutterState;
        private double _ShutterPercentage;
        private bool _ShutterIsCharging;
        private double _ShutterVoltage;
        private double _ShutterCurrent;
        private double _ShutterTemperature;
        /// <summary>
        /// These become null after text that fails to parse, which makes the matching command do
        /// nothing until valid text is entered.
        /// </summary>
        private double? _GotoAngle;
        private double? _UserSidereal;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the model around a DemoDome; apart from that, setup matches the constructor that
        /// takes a dome.
        /// </summary>
        public DomeDisplayViewModel()
        {
            // Prepare our demo dome
            _Dome = new Core.DemoDome();

            // Initialise variables
            _GotoAngle = 000;
            _UserSidereal = 000;

            // Prepare commands
            StopCommand = ReactiveUI.ReactiveCommand.Create(Stop);
            HomeCommand = ReactiveUI.ReactiveCommand.Create(Home);
            ParkCommand = ReactiveUI.ReactiveCommand.Create(Park);
            GotoCommand = ReactiveUI.ReactiveCommand.Create(Goto);
            SiderealCommand = ReactiveUI.ReactiveCommand.Create(SetSidereal);
            OpenCommand = ReactiveUI.ReactiveCommand.Create(Open);
            CloseCommand = ReactiveUI.ReactiveCommand.Create(Close);
            CancelRelayCommand = ReactiveUI.ReactiveCommand.Create(CancelRelay);
            DisplayCommand = ReactiveUI.ReactiveCommand.Create(Display);
            SettingsCommand = ReactiveUI.ReactiveCommand.Create(Settings);

            // Subscribe to change events from the dome
            _Dome.NewDroData += Dome_NewDroData;
            _Dome.SettingChanged += Dome_SettingChanged;

            // Update all parameters
            UpdateHomeAngle();
            UpdateParkAngle();
        }

        /// <summary>
        /// Wraps the given dome. It sets both text inputs to 0, creates one command per action,
        /// subscribes to the dome's events and loads the home and park angles.
        /// </summary>
        public DomeDisplayViewModel(IDome dome)
        {
            // Just store the reference
            _Dome = dome;

            // Initialise variables
            _GotoAngle = 000;
            _UserSidereal = 000;

            // Prepare commands
            StopCommand = ReactiveUI.ReactiveCommand.Create(Stop);
            HomeCommand = ReactiveUI.ReactiveCommand.Create(Home);
            ParkCommand = ReactiveUI.ReactiveCommand.Create(Park);
            GotoCommand = ReactiveUI.ReactiveCommand.Create(Goto);
            SiderealCommand = ReactiveUI.ReactiveCommand.Create(SetSidereal);
            OpenCommand = ReactiveUI.ReactiveCommand.Create(Open);
            CloseCommand = ReactiveUI.ReactiveCommand.Create(Close);
            CancelRelayCommand = ReactiveUI.ReactiveCommand.Create(CancelRelay);
            DisplayCommand = ReactiveUI.ReactiveCommand.Create(Display);
            SettingsCommand = ReactiveUI.ReactiveCommand.Create(Settings);

            // Subscribe to change events from the dome
            _Dome.NewDroData += Dome_NewDroData;
            _Dome.SettingChanged += Dome_SettingChanged;

            // Update all parameters
            UpdateHomeAngle();
            UpdateParkAngle();
        }

        #endregion

        #region Public Properties

        public IDome Dome
        {
            get { return _Dome; }
        }

        public bool IsDirectDome
        {
            get { return _Dome is Core.Direct.DirectDome; }
        }

        public double DisplayAngle
        {
            get => _DisplayAngle;
            set => this.RaiseAndSetIfChanged(ref _DisplayAngle, value);
        }

        public double HomeAngle
        {
            get => _HomeAngle;
        }
        /// <summary>
        /// Sign-flipped copy of HomeAngle; a home of 30 gives -30. It is re-announced together with
        /// HomeAngle in UpdateHomeAngle.
        /// </summary>
        public double NegativeHomeAngle
        {
            get => -_HomeAngle;
        }

        public double ParkAngle
        {
            get => _ParkAngle;
        }
        public double NegativeParkAngle
        {
            get => -_ParkAngle;
        }

        /// <summary>
        /// _Direction has no setter. Dome_NewDroData raises these three flags together, and only
        /// when the direction actually changes.
        /// </summary>
        public bool IsDirectionIdle
        {
            get => _Direction == Direction.Idle;
        }
        public bool IsDirectionClockwise
        {
            get => _Direction == Direction.Clockwise;
        }
        public bool IsDirectionCounterClockwise
        {
            get => _Direction == Direction.CounterClockwise;
        }

        public bool ShowTarget
        {
            get => DomeState == DomeState.Goto;
        }

        public double TargetAngle
        {
            get => _TargetAngle;
            set => this.RaiseAndSetIfChanged(ref _TargetAngle, value);
        }

        public bool HomeTargetVisible
        {
            get => DomeState == DomeState.Homing;
        }

        public bool Calibrating
        {
            get => DomeState == DomeState.Calibrating;
        }

        /// <summary>
        /// Several flags are computed from DomeState, so this setter raises each of them itself. A
        /// new flag based on DomeState has to be added to this list, or the view will not refresh
        /// it.
        /// </summary>
        public DomeState DomeState
        {
            get { return _DomeState; }
            set
            {
                if (value != _DomeState)
                {
                    _DomeState = value;
                    this.RaisePropertyChanged(nameof(DomeState));
                    this.RaisePropertyChanged(nameof(Calibrating));
                    this.RaisePropertyChanged(nameof(ShowTarget));
                    this.RaisePropertyChanged(nameof(HomeTargetVisible));
                    this.RaisePropertyChanged(nameof(ParkAtHome));
                    this.RaisePropertyChanged(nameof(DisplaySidereal));
                }
            }
        }

        public double Sidereal
        {
            get => _Sidereal;
            set => this.RaiseAndSetIfChanged(ref _Sidereal, value);
        }

        public bool DisplaySidereal
        {
            get => (DomeState == DomeState.Sidereal) || (DomeState == DomeState.SiderealFP);
        }

        /// <summary>
        /// Unknown allows both open and close. A closing shutter can be opened and an opening one
        /// can be closed.
        /// </summary>
        public ShutterState ShutterState
        {
            get => _ShutterState;
            set
            {
                if (_ShutterState != value)
                {
                    _ShutterState = value;
                    this.RaisePropertyChanged(nameof(ShutterState));
                    this.RaisePropertyChanged(nameof(HasShutter));
                    this.RaisePropertyChanged(nameof(ShutterCanOpen));
                    this.RaisePropertyChanged(nameof(ShutterCanClose));
                }
            }
        }

        public bool HasShutter
        {
            get => (ShutterState != ShutterState.NotFitted);
        }

        public bool ShutterCanOpen
        {
            get => (ShutterState == ShutterState.Closed) || (ShutterState == ShutterState.Closing) || (ShutterState == ShutterState.Unknown);
        }

        public bool ShutterCanClose
        {
            get => (ShutterState == ShutterState.Open) || (ShutterState == ShutterState.Opening) || (ShutterState == ShutterState.Unknown);
        }

        public double ShutterPercentage
        {
            get => _ShutterPercentage;
            set
            {
                if (_ShutterPercentage != value)
                {
                    _ShutterPercentage = value;
                    this.RaisePropertyChanged(nameof(ShutterPercentage));
                    this.RaisePropertyChanged(nameof(DisplayShutterPercentage));
                    this.RaisePropertyChanged(nameof(ShutterIsBatteryLow));
                }
            }
        }

        /// <summary>
        /// ShutterPercentage arrives as a fraction. For example, 0.08 shows as 8 and, being under
        /// 10, sets ShutterIsBatteryLow.
        /// </summary>
        public double DisplayShutterPercentage
        {
            get => (ShutterPercentage * 100.0);
        }

        public bool ShutterIsBatteryLow
        {
            get => DisplayShutterPercentage < 10;
        }

        public bool ShutterIsCharging
        {
            get => _ShutterIsCharging;
            set => this.RaiseAndSetIfChanged(ref _ShutterIsCharging, value);
        }

        public double ShutterVoltage
        {
            get => _ShutterVoltage;
            set => this.RaiseAndSetIfChanged(ref _ShutterVoltage, value);
        }

        public double ShutterCurrent
        {
            get => _ShutterCurrent;
            set => this.RaiseAndSetIfChanged(ref _ShutterCurrent, value);
        }

        public double ShutterTemperature
        {
            get => _ShutterTemperature;
            set => this.RaiseAndSetIfChanged(ref _ShutterTemperature, value);
        }

        /// <summary>
        /// The home-park marker hides while homing. That is why the DomeState setter raises
        /// ParkAtHome as well as SetParkType.
        /// </summary>
        public bool ParkAtHome
        {
            get => _ParkType == ParkType.Home && !HomeTargetVisible;
        }

        public bool ParkCentre
        {
            get => _ParkType == ParkType.Centre;
        }

        public bool ParkOffsetLeft
        {
            get => _ParkType == ParkType.Left;
        }

        public bool ParkOffsetRight
        {
            get => _ParkType == ParkType.Right;
        }

        /// <summary>
        /// A parse failure clears the stored angle and then throws the exception from
        /// DataValidationHelper.NotANumber. The getter then returns an empty string, and Goto sends
        /// nothing.
        /// </summary>
        [DependsOn(nameof(DataValidationHelper))]
        public string GotoAngle
        {
            get => _GotoAngle.ToString();
            set
            {
                if (double.TryParse(value, out double r))
                {
                    this.RaiseAndSetIfChanged(ref _GotoAngle, r);
                }
                else
                {
                    _GotoAngle = null;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        /// <summary>
        /// Works like GotoAngle. Bad text clears the rate and throws, and SetSidereal then skips
        /// the call.
        /// </summary>
        [DependsOn(nameof(DataValidationHelper))]
        public string UserSidereal
        {
            get => _UserSidereal.ToString();
            set
            {
                if(double.TryParse(value, out double r))
                {
                    this.RaiseAndSetIfChanged(ref _UserSidereal, r);
                }
                else
                {
                    _UserSidereal = null;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        #endregion

        #region Public Commands

        /// <summary>
        /// Every dome command catches only TimeoutException and logs its message at information
        /// level. Any other exception leaves the handler and reaches the ReactiveCommand.
        /// </summary>
        public ReactiveUI.ReactiveCommand<Unit, Unit> StopCommand { get; }

        private void Stop()
        {
            try
            {
                _Dome.Stop();
            }
            catch(TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> HomeCommand { get; }

        private void Home()
        {
            try
            {
                _Dome.FindHome();
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> ParkCommand { get; }

        private void Park()
        {
            try
            {
                _Dome.Park();
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> GotoCommand { get; }

        private void Goto()
        {
            try
            {
                if (_GotoAngle != null)
                {
                    // The cast is needed because the field is nullable; the null check above
                    // guarantees a value.
                    _Dome.GoToAngle((double)_GotoAngle);
                }
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> SiderealCommand { get; }

        private void SetSidereal()
        {
            try
            {
                if (_UserSidereal != null)
                {
                    // Sends the typed rate as entered, with no range check here.
                    _Dome.RotateAtSpeed((double)_UserSidereal);
                }
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> OpenCommand { get; }

        private void Open()
        {
            try
            {
                _Dome.Open();
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> CloseCommand { get; }

        private void Close()
        {
            try
            {
                _Dome.Close();
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> CancelRelayCommand { get; }

        private void CancelRelay()
        {
            try
            {
                _Dome.ClearRelay();
            }
            catch (TimeoutException e)
            {
                Log.Information(e.Message);
            }
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> DisplayCommand { get; }

        /// <summary>
        /// Window handling is left to GlobalWindows, and no dome call is made.
        /// </summary>
        private void Display()
        {
            GlobalWindows.ShowDisplayWindow();
        }

        public ReactiveUI.ReactiveCommand<Unit, Unit> SettingsCommand { get; }

        private void Settings()
        {
            GlobalWindows.ShowSettingsWindow();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Values pass through the property setters, which notify only when a value differs.
        /// DomeState is set last, after TargetAngle, so when ShowTarget turns true the target angle
        /// is already current.
        /// </summary>
        private void Dome_NewDroData(object sender, DroDataEventArgs e)
        {
            // Update fields
            DisplayAngle = e.DroData.Angle;
            Sidereal = e.DroData.Sidereal;

            // Update observable properties
            if (_Direction != e.DroData.Direction)
            {
                _Direction = e.DroData.Direction;
                this.RaisePropertyChanged(nameof(IsDirectionIdle));
                this.RaisePropertyChanged(nameof(IsDirectionClockwise));
                this.RaisePropertyChanged(nameof(IsDirectionCounterClockwise));
            }
            ShutterState = e.DroData.ShutterState;
            ShutterPercentage = e.DroData.ShutterPercent;
            // Any positive current counts as charging; zero or negative does not.
            ShutterIsCharging = e.DroData.ShutterCurrent > 0.0;
            ShutterVoltage = e.DroData.ShutterVoltage;
            ShutterCurrent = e.DroData.ShutterCurrent;
            // A missing temperature shows as 0.
            ShutterTemperature = e.DroData.ShutterTemperature.GetValueOrDefault();
            TargetAngle = e.DroData.TargetAngle;
            DomeState = e.DroData.DomeState;
        }

        private void Dome_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only home and park angle changes matter here. nameof yields the plain names
            // HomeAngle and ParkAngle, so the dome must report exactly those names for the view to
            // update.
            switch(e.SettingName)
            {
                case nameof(Dome.HomeAngle):
                    UpdateHomeAngle();
                    break;
                case nameof(Dome.ParkAngle):
                    UpdateParkAngle();
                    break;
            }
        }
        #endregion

        #region Misc

        private void UpdateHomeAngle()
        {
            // Stores the angle in the range 0 up to but not including 360; for example, -30
            // becomes 330 and 370 becomes 10.
            _HomeAngle = ScaleAngle(_Dome.HomeAngle);
            this.RaisePropertyChanged(nameof(HomeAngle));
            this.RaisePropertyChanged(nameof(NegativeHomeAngle));
            CheckParkType();
        }

        private void UpdateParkAngle()
        {
            _ParkAngle = ScaleAngle(_Dome.ParkAngle);
            this.RaisePropertyChanged(nameof(ParkAngle));
            this.RaisePropertyChanged(nameof(NegativeParkAngle));
            CheckParkType();
        }

        /// <summary>
        /// Scale the angle to the range 0 to 360
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        private double ScaleAngle(double angle)
        {
            // For finite input, Mod already lands in the range 0 up to but not including 360, so
            // -30 yields 330.
            double result = Mod(angle, 360.0);
            if (result < 0.0)
            {
                result = 360.0 + angle;
            }
            return (result);
        }

        /// <summary>
        /// Mod for doubles
        /// </summary>
        /// <param name="x"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        private static double Mod(double x, double m)
        {
            // C# % keeps the sign of x, so -30 % 360 is -30; adding m turns that into 330.
            double r = x % m;
            return r < 0.0 ? r + m : r;
        }

        private enum ParkType
        {
            Home,
            Centre,
            Left,
            Right
        }

        /// <summary>
        /// Classifies park relative to home using a 12 degree window on each side, including across
        /// the 0/360 seam.
        /// </summary>
        private void CheckParkType()
        {
            // Ensure both angles are in the range 0 to 360 for calculations
            double hm = ScaleAngle(HomeAngle);
            double pk = ScaleAngle(ParkAngle);

            // For the checks 12 deg either side.
            const double crange = 12.0;

            // Only exact equality counts as Home. A park a hundredth of a degree off home is
            // classed Left or Right.
            if (pk == hm)
            {
                SetParkType(ParkType.Home);
            }
            else if(pk < hm && pk >= (hm - crange))
            {
                SetParkType(ParkType.Left);
            }
            else if (pk > hm && pk <= (hm + crange))
            {
                SetParkType(ParkType.Right);
            }
            else if (pk - 360.0 < hm && pk - 360.0 >= (hm - crange))
            {
                // Seam case for Left: with home 5 and park 355, 355 - 360 = -5, which lies within
                // 12 degrees below 5.
                SetParkType(ParkType.Left);
            }
            else if (pk > hm - 360.0 && pk <= (hm - 360.0 + crange))
            {
                // Seam case for Right: with home 355 and park 3, 355 - 360 = -5, and 3 lies
                // between -5 and 7.
                SetParkType(ParkType.Right);
            }
            else
            {
                // Anything more than 12 degrees away on both sides, such as home 0 and park 180,
                // counts as Centre.
                SetParkType(ParkType.Centre);
            }
        }

        /// <summary>
        /// _ParkType starts as Home, the first enum value, so classifying as Home at startup raises
        /// nothing.
        /// </summary>
        private void SetParkType(ParkType type)
        {
            if(_ParkType != type)
            {
                _ParkType = type;
                this.RaisePropertyChanged(nameof(ParkAtHome));
                this.RaisePropertyChanged(nameof(ParkCentre));
                this.RaisePropertyChanged(nameof(ParkOffsetLeft));
                this.RaisePropertyChanged(nameof(ParkOffsetRight));
            }
        }
        #endregion
    }
}
