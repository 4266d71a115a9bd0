/*
 * Discovers dome hardware on USB serial ports and through a second device source, and runs
 * firmware updates for rotation units and shutters. FindDomes builds the shared dome list that
 * Domes and NoDevices read. UpdateSearch compares each device's reported version with firmware
 * files embedded in the assembly and keeps open connections to the units that are out of date.
 * StartUpdate must follow UpdateSearch: on a background task it turns those connections into
 * updaters and reports through the static events. The update lists, the file collection and the
 * started flag are static state shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PrivoNex.USB.Ports;
using PrivoNex.USB;
using System.IO.Ports;
using PrivoNex.Update;
using System.Threading;
using System.Reflection;

namespace Pellefen
{
    public static class GlobalDevices
    {
        /// <summary>
        /// Stays null until FindDomes first runs; NoDevices treats null the same as an empty list.
        /// </summary>
        private static List<Core.IDome> _Domes;

        /// <summary>
        /// The first read triggers a scan without the demo fallback, so a caller that wants a demo
        /// dome must call FindDomes(true) before reading this.
        /// </summary>
        public static List<Core.IDome> Domes
        {
            get
            {
                if (_Domes == null)
                    FindDomes();
                return _Domes;
            }
        }

        /// <summary>
        /// Set from the command line at startup and never read inside this class; the caller uses
        /// it to choose between a scan and an update search.
        /// </summary>
        public static bool DoUpdates { get; set; }

        /// <summary>
        /// Whether any of the hardware needs to be updated
        /// </summary>
        public static bool UpdateRequired
        {
            get
            {
                // The counted lists and flag are filled only by UpdateSearch, so before that call
                // this is false.
                return UpdateCount > 0;
            }
        }

        /// <summary>
        /// Whether or not there are any hardware devices
        /// </summary>
        public static bool NoDevices
        {
            get { return _Domes == null || _Domes.Count == 0; }
        }

        /// <summary>
        /// The number of things that need to be updated
        /// i.e. rotation, shutter, etc.
        /// </summary>
        private static int UpdateCount
        {
            get
            {
                // Sums the pending connections in the three update lists and adds one for all
                // MkIII shutters as a group; for example, two out-of-date MKI rotations plus any
                // number of out-of-date MkIII shutters give 3.
                int count = 0;
                if (_RotationMkIUpdate != null)
                    count += _RotationMkIUpdate.Count;
                if (_RotationMkIiUpdate != null)
                    count += _RotationMkIiUpdate.Count;
                if (_ShutterMkIiUpdate != null)
                    count += _ShutterMkIiUpdate.Count;
                if (_ShutterMk3ToUpdate)
                    count++;
                return count;
            }
        }

        /// <summary>
        /// Populates a list of instances of the arc domes attached via USB
        /// </summary>
        /// <param name="demo">create demo dome if no real dome was found</param>
        public static void FindDomes(bool demo = false)
        {
            // The existing list is kept and appended to, so Domes returns the same list object
            // across rescans.
            if (_Domes == null)
                _Domes = new List<Core.IDome>();

            // Each USB serial port is checked by its description string, and only matching ports
            // are opened.
            List<UsbSerialPortInfo> ports = UsbSerialPortInfo.GetPortInfo();
            Serilog.Log.Information($"{ports.Count} devices found");
            foreach (UsbSerialPortInfo port in ports)
            {
                Serilog.Log.Information(port.ToString());

                // Check if description equals PellefenRotation
                if (DescriptionIsDome(port.Description))
                {
                    Serilog.Log.Information(port.PortName + " is a dome");
                    // Opens the port at 115200 baud with no parity, one stop bit, carriage return
                    // as the line end, and 300 ms read and 200 ms write timeouts; only an
                    // access-denied error is caught, so a port held elsewhere is logged and
                    // skipped while any other exception leaves this method.
                    try
                    {
                        // create dome instance in list
                        SerialBasicConnection connection = new SerialBasicConnection(new SerialPort(port.PortName)
                        {
                            BaudRate = 115200,
                            Parity = Parity.None,
                            StopBits = StopBits.One,
                            NewLine = "\r",
                            ReadTimeout = 300,
                            WriteTimeout = 200
                        });
                        _Domes.Add(new Core.Dome(connection));

                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Serilog.Log.Error(ex, "Cannot open {PORT}", port.PortName);
                    }
                }
            }

            // Domes from the other source are appended after the serial ones, and the demo dome is
            // added only when both sources together found nothing and demo was requested.
            _Domes.AddRange(Core.Direct.DirectDome.GetDevices());
            if (_Domes.Count == 0 & demo)
                _Domes.Add(new Core.DemoDome());
        }

        #region Updates

        /// <summary>
        /// Passed to each update file when its hex image is extracted in StartUpdate.
        /// </summary>
        private const string DeviceId = "UPDATE_KEY_PLACEHOLDER";

        /// <summary>
        /// Filled through LoadUpdateFiles in UpdateSearch; StartUpdate refuses to run while this is
        /// null.
        /// </summary>
        private static EsUpdateFileCollection _UpdateFiles;

        //IBasicConnections for things to update
        private static List<IBasicConnection> _RotationMkIUpdate;
        /// <summary>
        /// Connections in these lists stay open from UpdateSearch until StartUpdate hands them to
        /// updaters.
        /// </summary>
        private static List<IBasicConnection> _RotationMkIiUpdate;
        private static List<IBasicConnection> _ShutterMkIiUpdate;
        /// <summary>
        /// MkIII shutters are tracked only as a flag; their ports are closed after the version
        /// check and reopened by StartUpdate.
        /// </summary>
        private static bool _ShutterMk3ToUpdate;

        private static UpdateManager _UpdateManager;

        /// <summary>
        /// Null means no error was recorded; it holds a single message when not all MKII
        /// bootloaders appear or when the update task throws.
        /// </summary>
        private static List<string> _UpdateErrors;
        public static List<string> UpdateErrors => _UpdateErrors;

        /// <summary>
        /// Stops StartUpdate from starting a second run while one is in progress; cleared in the
        /// task's finally block.
        /// </summary>
        private static bool _UpdateStarted = false;

        public static void UpdateSearch()
        {
            // Reloads the embedded files on every search, replacing any previous collection.
            LoadUpdateFiles();
            if (_UpdateFiles == null)
                _UpdateFiles = new EsUpdateFileCollection();

            // Each search starts with empty targets, so UpdateCount reflects only this scan.
            _RotationMkIUpdate = new List<IBasicConnection>();
            _RotationMkIiUpdate = new List<IBasicConnection>();
            _ShutterMkIiUpdate = new List<IBasicConnection>();
            _ShutterMk3ToUpdate = false;

            //Find all Pellefen USB Devices
            List<UsbSerialPortInfo> ports = UsbSerialPortInfo.GetPortInfo();
            // Descriptions are tested against the rotation, MKII shutter and MkIII shutter names
            // in that order; a port matching none is only logged.
            foreach (UsbSerialPortInfo port in ports)
            {
                Serilog.Log.Information(port.ToString());
                //Rotation Devices
                if (DescriptionIsDome(port.Description))
                {
                    SerialBasicConnection connection = null;
                    try
                    {
                        connection = port.GetSerialConnection(115200);
                        // The VER reply must parse as a Version, for example "1.2.3"; a reply that
                        // does not parse throws, which lands in the catch and skips the port.
                        string response = connection.SendLineGetLine("VER");
                        // The vendor ID decides which firmware file the version is compared
                        // against: a match selects the MKII image, anything else the MKI image.
                        bool isMKII = port.VendorId == 0x3592;
                        string file = isMKII ? "RotationII" : "PellefenRotation";

                        bool needUpdate = _UpdateFiles.NeedsUpdating(file, new Version(response));
                        Serilog.Log.Information("{Port} HW: {HW} Version: {Version} Needs Updating: {NeedsUpdating}", port.PortName, isMKII ? "MKII" : "MKI", response, needUpdate);

                        // An out-of-date unit keeps its open connection in the matching list,
                        // which now owns it; an up-to-date unit is closed at once.
                        if (needUpdate)
                        {
                            if (isMKII)
                                _RotationMkIiUpdate.Add(connection);
                            else
                                _RotationMkIUpdate.Add(connection);
                        }
                        else
                        {
                            connection.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The connection is null if opening the port threw, hence the
                        // null-conditional dispose.
                        connection?.Dispose();
                        Serilog.Log.Information("Cannot open {PORT}: {EXCEPTION}", port.PortName, ex.Message);
                    }
                }

                //MKII Shutter
                else if (DescriptionIsMkIiShutter(port.Description))
                {
                    SerialBasicConnection connection = null;
                    try
                    {
                        connection = port.GetSerialConnection(115200);
                        string response = connection.SendLineGetLine("VER");
                        bool needUpdate = _UpdateFiles.NeedsUpdating("MKIIShutter", new Version(response));
                        Serilog.Log.Information("{Port} HW: MKII Shutter Version: {Version} Needs Updating: {NeedsUpdating}", port.PortName, response, needUpdate);

                        if (needUpdate)
                        {
                            _ShutterMkIiUpdate.Add(connection);
                        }
                        else
                        {
                            connection.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        connection?.Dispose();
                        Serilog.Log.Information("Cannot open {PORT}: {EXCEPTION}", port.PortName, ex.Message);
                    }

                }

                //MKIII Shutter
                else if (DescriptionIsMkIiiShutter(port.Description))
                {
                    SerialBasicConnection connection = null;
                    try
                    {
                        connection = port.GetSerialConnection(115200);
                        string response = connection.SendLineGetLine("VER");
                        bool needUpdate = _UpdateFiles.NeedsUpdating("ShutterMk3", new Version(response));
                        Serilog.Log.Information("{Port} HW: MKIII Shutter Version: {Version} Needs Updating: {NeedsUpdating}", port.PortName, response, needUpdate);

                        if (needUpdate)
                        {
                            _ShutterMk3ToUpdate = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Information("Cannot open {PORT}: {EXCEPTION}", port.PortName, ex.Message);
                    }
                    // Runs on both the success and error paths, because only the flag survives the
                    // check.
                    connection?.Dispose();
                }
            }
        }



        /// <summary>
        /// Start doing the update
        /// </summary>
        public static void StartUpdate()
        {
            // Throws if UpdateSearch has not run, since that is what fills the file collection.
            if (_UpdateFiles == null)
                throw new UpdateException("Update file manager null");

            //If an update is already going then just ignore this call
            if (_UpdateStarted)
                return;

            // The flag is set before the task is queued, so a call arriving meanwhile also returns
            // early; errors from a previous run are cleared.
            _UpdateStarted = true;
            _UpdateErrors = null;

            // All update work runs on a thread-pool task, so StartUpdate returns before the update
            // finishes, and UpdateStarted, ProgressChanged and UpdateComplete are raised off the
            // calling thread.
            Task.Run(() =>
            {
                try
                {
                    Serilog.Log.Information("Global Devices Start Update");

                    _UpdateManager = new UpdateManager();
                    // The manager's events are forwarded to this class's static events, so
                    // subscribers only attach to GlobalDevices.
                    _UpdateManager.UpdateStarted += (s, e) => { UpdateStarted?.Invoke(s, e); };
                    _UpdateManager.ProgressChanged += (s, e) => { ProgressChanged?.Invoke(s, e); };

                    //Special for MKII rotation
                    RotationMkIiPreUpdate();

                    // The MKII pre-update must come first, because it replaces the MKII list with
                    // connections to the bootloader ports, and those receive this image; if not
                    // all bootloaders appeared, the update still goes on with the ones found.
                    HexFile rotationMkIiHex = _UpdateFiles.GetFile("RotationII").GetHexFile(DeviceId);
                    if (_RotationMkIiUpdate == null)
                        _RotationMkIiUpdate = new List<IBasicConnection>();
                    foreach (IBasicConnection connection in _RotationMkIiUpdate)
                    {
                        //Bootloaders have no version to check
                        UpdateConfiguration config = new UpdateConfiguration() { Loader = true };
                        _UpdateManager.Add(new BasicUpdater(connection, rotationMkIiHex, config));
                    }

                    // The MKI and MKII shutter images are fetched whether or not any unit needs
                    // them, while the MkIII image is fetched only when its flag is set.
                    HexFile rotationMkIHex = _UpdateFiles.GetFile("PellefenRotation").GetHexFile(DeviceId);
                    if (_RotationMkIUpdate == null)
                        _RotationMkIUpdate = new List<IBasicConnection>();
                    foreach (IBasicConnection connection in _RotationMkIUpdate)
                    {
                        UpdateConfiguration config = new UpdateConfiguration() { };
                        _UpdateManager.Add(new BasicUpdater(connection, rotationMkIHex, config));
                    }

                    HexFile shutterMkIiHex = _UpdateFiles.GetFile("MKIIShutter").GetHexFile(DeviceId);
                    if (_ShutterMkIiUpdate == null)
                        _ShutterMkIiUpdate = new List<IBasicConnection>();
                    foreach (IBasicConnection connection in _ShutterMkIiUpdate)
                    {
                        UpdateConfiguration config = new UpdateConfiguration() { };
                        _UpdateManager.Add(new BasicUpdater(connection, shutterMkIiHex, config));
                    }

                    if (_ShutterMk3ToUpdate)
                    {
                        HexFile shutterMkIiiHex = _UpdateFiles.GetFile("ShutterMk3").GetHexFile(DeviceId);
                        // The toggle runs before the port scan, so the connections opened below
                        // are to the ports present after it; every port with the MkIII description
                        // gets an updater, not only the ones found out of date.
                        BlueNrgUpdater.ShutterMk3ToggleAll();

                        List<UsbSerialPortInfo> ports = UsbSerialPortInfo.GetPortInfo();
                        foreach (UsbSerialPortInfo port in ports)
                        {
                            if (DescriptionIsMkIiiShutter(port.Description))
                            {
                                _UpdateManager.Add(new BlueNrgUpdater(port.GetSerialConnection(115200), shutterMkIiiHex));
                            }
                        }
                    }

                    // Update blocks this task until the queued updaters finish; the manager is
                    // then disposed and cleared before UpdateComplete is raised.
                    _UpdateManager.Update();

                    _UpdateManager.Dispose();
                    _UpdateManager = null;

                    UpdateComplete?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception exc)
                {
                    Serilog.Log.Error(exc, "Global Devices Update Error");
                    _UpdateManager?.Dispose();
                    _UpdateManager = null;
                    // An exception replaces any earlier bootloader message with its own, and
                    // UpdateComplete is still raised so listeners get a completion signal on
                    // failure too.
                    _UpdateErrors = [exc.Message];
                    UpdateComplete?.Invoke(null, EventArgs.Empty);
                }
                finally
                {
                    // Cleared in finally so a later StartUpdate can run after either success or
                    // failure.
                    _UpdateStarted = false;
                }
            });
        }

        /// <summary>
        /// Raised from the background task just before MKII rotation units are switched to
        /// programming mode, and only when there are such units.
        /// </summary>
        public static event EventHandler<EventArgs> UpdateFindingLoaders;
        public static event EventHandler<EventArgs> UpdateStarted;
        public static event EventHandler<ProgressEventArgs> ProgressChanged;
        public static event EventHandler<EventArgs> UpdateComplete;

        /// <summary>
        /// Put all the Rotation MKII into programming mode
        /// Wait until all the bootloader ports come up
        /// Update the _RotationMkIiUpadte list these new ports
        /// </summary>
        private static void RotationMkIiPreUpdate()
        {
            if (_RotationMkIiUpdate == null || _RotationMkIiUpdate.Count == 0)
                return;//No Domes to update

            //Keep a count of how many devices we need
            //before it's updated
            int deviceCount = _RotationMkIiUpdate.Count;

            UpdateFindingLoaders?.Invoke(null, EventArgs.Empty);

            // The count was taken before this call because this call empties the list; it is the
            // number of bootloader ports to wait for.
            RotationMkIiEnterProgrammingMode();

            if (!RotationMkIiFindBootloaders(deviceCount))
            {
                Serilog.Log.Error("Global Devices Not all bootloaders found!!!");
                _UpdateErrors = ["Not all rotation bootloaders found"];
            }
        }

        /// <summary>
        /// Sends PROG to all the Rotation MKII Devices
        /// </summary>
        private static void RotationMkIiEnterProgrammingMode()
        {
            //Enter Programming Mode for the MKII Rotation
            if (_RotationMkIiUpdate == null)
                return;

            //Enter programming mode	
            foreach (IBasicConnection d in _RotationMkIiUpdate)
            {
                // Each old connection is closed right after PROG is sent, and the list is rebuilt
                // afterwards from the bootloader ports.
                d.SendLine("PROG");
                d.Dispose();
            }
            _RotationMkIiUpdate.Clear();
        }

        /// <summary>
        /// After the MKII Rotation have entered bootloader
        /// Wait for a set number of devices and reconnect
        /// to them
        /// </summary>
        /// <param name="expectedCount"></param>
        /// <returns></returns>
        private static bool RotationMkIiFindBootloaders(int expectedCount)
        {
            Serilog.Log.Information("Global Devices Wait for Bootloaders");
            // Polls the port list up to 30 times with a one-second pause, so the wait lasts about
            // 30 s at most; for example, with 2 units expected and both bootloader ports visible
            // on the third poll, it stops after roughly 2 s.
            for (int i = 0; i < 30; i++)
            {
                //Count all the bootloader devices
                int bootloaders = 0;
                List<UsbSerialPortInfo> ports = UsbSerialPortInfo.GetPortInfo();
                foreach (UsbSerialPortInfo port in ports)
                {
                    // A port counts as a bootloader by this fixed vendor and product ID pair, and
                    // the same pair is used below when reconnecting.
                    if (port.VendorId == 0x3592 && port.ProductId == 0x83E9)
                        bootloaders++;
                }

                if (bootloaders >= expectedCount)
                    break;
                Thread.Sleep(1000);
            }

            // This logged count comes from a separate device query, not from the loop above.
            Serilog.Log.Information("Global Devices Bootloader count: {0}", EsDevice.GetDeviceCount(0x3592, 0x83E9));

            //reconnect to the new bootloaders
            _RotationMkIiUpdate = new List<IBasicConnection>();
            // The list is rebuilt from every matching port present now, whether or not the wait
            // loop ended early.
            List<UsbSerialPortInfo> newPorts = UsbSerialPortInfo.GetPortInfo();
            foreach (UsbSerialPortInfo port in newPorts)
            {
                if (port.VendorId == 0x3592 && port.ProductId == 0x83E9)
                    _RotationMkIiUpdate.Add(port.GetSerialConnection(115200));
            }
            // With 3 expected and only 2 bootloader connections opened this returns false, and the
            // caller records an error.
            return _RotationMkIiUpdate.Count >= expectedCount;
        }

        public static void Dispose()
        {
            Serilog.Log.Information("Global Devices Disposed");

            // Only domes are disposed; connections held in the update lists are left alone, and
            // the dome list keeps its entries.
            if (_Domes == null)
                return;

            foreach (Core.IDome dome in _Domes)
                dome.Dispose();
        }
        #endregion
        #region Utilities

        private static bool DescriptionIsDome(string description)
        {
            // An exact, case-sensitive comparison against the two rotation unit names reported as
            // the USB description.
            return description.Equals("Pellefen Rotation Unit") || description.Equals("Pellefen Observatories Rotation");
        }

        private static bool DescriptionIsMkIiShutter(string description)
        {
            return description.Equals("Pellefen Shutter MKII");
        }

        private static bool DescriptionIsMkIiiShutter(string description)
        {
            return description.Equals("Pellefen Shutter Mk3");
        }

        private static void LoadUpdateFiles()
        {
            //Create a new update file collection
            _UpdateFiles = new EsUpdateFileCollection();

            //Update files are embedded resources
            Serilog.Log.Information("Loading Update Files");

            //Rotation MKI
            Serilog.Log.Information("Loading MKI Update File");
            // Resources are looked up by manifest name, which carries the default namespace
            // prefix; GetManifestResourceStream gives null for a name that is not embedded.
            _UpdateFiles.Add(Assembly.GetExecutingAssembly().GetManifestResourceStream("Pellefen.PellefenRotation.esupdate"));

            //Rotation MkII
            Serilog.Log.Information("Loading MKII Update File");
            _UpdateFiles.Add(Assembly.GetExecutingAssembly().GetManifestResourceStream("Pellefen.RotationII.esupdate"));

            //Shutter MkII
            Serilog.Log.Information("Loading MkII Shutter Update File");
            _UpdateFiles.Add(Assembly.GetExecutingAssembly().GetManifestResourceStream("Pellefen.MKIIShutter.esupdate"));


            //Mkiii Shutter
            Serilog.Log.Information("Loading MkIII Shutter Update File");
            _UpdateFiles.Add(Assembly.GetExecutingAssembly().GetManifestResourceStream("Pellefen.ShutterMk3.esupdate"));
        }
        #endregion
    }
}
