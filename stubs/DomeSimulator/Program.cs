// Stand-in for the real Pellefen serial devices, which cannot be plugged in here: one simulated device
// (Rotation Unit MkI, Rotation MkII and its loader, Shutter MKII, Shutter Mk3 and its BlueNrg loader) that
// answers on a pseudo-terminal linked from --port, and writes what udevadm would tell of it to --state/<port name>.
// DomeSimulator --kind rotation|mk2|shutter2|shutter3 --port /dev/ttyUSB0 --state DIR [--version 1.04] [--update-version 1.0]
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace DomeSimulator;

internal static class Program
{
    private static readonly string[] _Names = { "HOME", "PARK", "ENCREV", "ENCBLADE", "ENCWHEEL", "STIMEOUT", "BBOND", "AUTOOPEN", "RELAYP", "WHENMOVING", "RDELAY" };
    private static readonly string[] _Defaults = { "0", "180", "25000", "50", "40", "60", "0", "0", "0", "0", "5" };
    private static readonly Dictionary<string, string> _Settings = new();
    private static readonly object _Lock = new();
    private static readonly byte[] _Buffer = new byte[256];
    private static int _Count, _Next, _Master, _Slave;
    private static string _Kind = "rotation", _Port = "/dev/ttyUSB0", _State = ".", _Version = "1.04", _UpdateVersion = "1.0";
    private static bool _Loader, _Reattach;
    private static Timer _Timer;

    // The dome: angle, target, DomeState, Direction, ShutterState (1 Closed), how far the shutter is open, sidereal rate
    private static double _Angle = 90, _Target = 90, _Fraction, _Rate, _Calibrated;
    private static int _DomeState, _Direction, _Shutter = 1;

    private static void Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--kind": _Kind = args[i + 1]; break;
                case "--port": _Port = args[i + 1]; break;
                case "--state": _State = args[i + 1]; break;
                case "--version": _Version = args[i + 1]; break;
                case "--update-version": _UpdateVersion = args[i + 1]; break;
            }
        }
        Restore();
        Attach();
        _Timer = new Timer(_ => Tick(), null, 100, 100);
        var line = new StringBuilder();
        while (true)
        {
            int b = ReadByte();
            if (b == 0x7F && _Kind == "shutter3" && line.Length == 0)
            {
                b = ByteLoader();
            }
            if (b == '\r')
            {
                Answer(line.ToString());
                line.Clear();
            }
            else if (b != '\n')
            {
                line.Append((char)b);
            }
        }
    }

    private static void Answer(string text)
    {
        string answer = Handle(text);
        if (text != "V" && text != "V 1" && !(text.StartsWith(':') && answer == "A"))
        {
            Log($"{text} -> {answer}");
        }
        Write(Encoding.ASCII.GetBytes(answer + "\r"));
        if (_Reattach)
        {
            // Rotation MkII: gone from USB, back (as its loader, or as itself after an update)
            _Reattach = false;
            Thread.Sleep(1000);
            File.Delete(_Port);
            File.Delete(Path.Combine(_State, Path.GetFileName(_Port)));
            close(_Slave);
            close(_Master);
            Thread.Sleep(2000);
            _Count = _Next = 0;
            Attach();
        }
    }

    private static string Handle(string text)
    {
        string[] a = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (_Loader)
        {
            return text.StartsWith(':') ? Record(text) : "E,1";
        }
        string arg = a.Length > 1 ? a[1] : null;
        switch (a.FirstOrDefault())
        {
            case "VER": return _Version;
            // W8KE is answered with A and changes nothing in this simulator.
            case "W8KE": return "A";
            case "PROG" when _Kind != "shutter3":
                _Loader = true;
                _Reattach = _Kind == "mk2";
                return "A";
        }
        if (a.Length == 0 || _Kind != "rotation" && _Kind != "mk2")
        {
            return "E,1";
        }
        lock (_Lock)
        {
            if (_Names.Contains(a[0]))
            {
                if (arg == null) return _Settings[a[0]];
                if (!Number(arg, out _)) return "E,2";
                _Settings[a[0]] = arg;
                return "A";
            }
            switch (a[0])
            {
                case "V": return Dro(arg == "1");
                // SERIAL and UID come from the port path; for example, /dev/ttyUSB0 gives
                // SIM-ttyUSB0 and 5EED0000, so two simulated devices differ only by their port.
                case "SERIAL": return "SIM-" + Path.GetFileName(_Port);
                case "UID": return "5EED000" + _Port[^1];
                case "HWREV": return _Kind == "mk2" ? "MkII" : "MkI";
                case "GO" when arg == "H": Move(9, double.Parse(_Settings["HOME"], CultureInfo.InvariantCulture)); return "A";
                case "GO" when arg == "P": Move(1, double.Parse(_Settings["PARK"], CultureInfo.InvariantCulture)); return "A";
                case "GO" when Number(arg, out double angle): Move(1, angle); return "A";
                case "ROT" when arg == "L": _DomeState = 4; return "A";
                case "ROT" when arg == "R": _DomeState = 5; return "A";
                case "ROT" when arg == "S": _DomeState = 0; return "A";
                case "ROT" when Number(arg, out double rate): _Rate = rate; _DomeState = 2; return "A";
                case "STOP":
                    _DomeState = 0;
                    _Shutter = _Shutter is 2 or 3 ? 5 : _Shutter;
                    return "A";
                case "OPEN": _Shutter = 2; return "A";
                case "CLOSE": _Shutter = 3; return "A";
                // CLEARRM is answered with A and changes nothing in this simulator.
                case "CLEARRM": return "A";
                case "CALIBRATE": _Calibrated = 0; _DomeState = 8; return "A";
                case "RESTORE": Restore(); return "A";
            }
        }
        return "E,1";
    }

    // One Intel HEX record as BasicUpdater sends it; the end-of-file record ends the update
    private static string Record(string line)
    {
        byte[] r;
        try
        {
            r = Convert.FromHexString(line.AsSpan(1));
        }
        catch (FormatException)
        {
            return "E,3";
        }
        // A record is only checked, for its length (byte count plus 5) and its checksum, and its
        // data is then dropped rather than written anywhere. For example, :00000001FF is 5 bytes,
        // 0 + 5, summing to 0x100, so it passes; its type byte is 1, so it ends the update.
        if (r.Length < 5 || r.Length != r[0] + 5) return "E,3";
        if (r.Sum(x => x) % 256 != 0) return "E,4";
        Thread.Sleep(100); // writing the flash
        if (r[3] == 1)
        {
            _Loader = false;
            _Version = _UpdateVersion;
            _Reattach = _Kind == "mk2";
            Log("update complete, version " + _Version);
        }
        return "A";
    }

    // Shutter Mk3's loader (PellefenBlueNrgBootloader's byte protocol); gives back the first byte that is not of it
    private static int ByteLoader()
    {
        const byte Ack = 0x79, Nack = 0x1F;
        bool written = false;
        Log("BlueNrg loader");
        for (int c = 0x7F; ; c = ReadByte())
        {
            if (c == 0x7F)
            {
                Write(Ack);
                continue;
            }
            if (c != 0x43 && c != 0x31)
            {
                if (written)
                {
                    _Version = _UpdateVersion;
                    Log("update complete, version " + _Version);
                }
                return c;
            }
            bool ok = ReadByte() == (c ^ 0xFF);
            Write(ok ? Ack : Nack);
            if (!ok) continue;
            if (c == 0x43)
            {
                byte[] e = Read(2);
                Write(e[0] == 0xFF && e[1] == 0x00 ? Ack : Nack);
                continue;
            }
            byte[] address = Read(5);
            ok = (address[0] ^ address[1] ^ address[2] ^ address[3]) == address[4];
            Write(ok ? Ack : Nack);
            if (!ok) continue;
            int n = ReadByte(), x = n;
            byte[] data = Read(n + 2);
            for (int i = 0; i <= n; i++)
            {
                x ^= data[i];
            }
            // The data block is only XOR-checked and then dropped, not stored. Here written just
            // records that some block passed, which is what makes the version change once a byte
            // outside the protocol ends the loader.
            written |= x == data[n + 1];
            Thread.Sleep(100); // writing the flash
            Write(x == data[n + 1] ? Ack : Nack);
        }
    }

    // The DRO line DroData parses; the shutter's battery at 87 %, 12.8 V, 0.15 A, 18.5 °C
    private static string Dro(bool full)
    {
        string F(double v) => v.ToString("0.0##", CultureInfo.InvariantCulture);
        string dro = $"{F(_Angle)} {_DomeState} {F(_DomeState == 2 ? _Rate : 0)} {F(_Target)} {_Direction} {_Shutter} 870 12800 150 {(int)(_Angle * 100)} 18500 87";
        return full ? dro + " 0 0" : dro;
    }

    private static void Move(int state, double target)
    {
        _Target = (target % 360 + 360) % 360;
        _DomeState = state;
    }

    // Every 100 ms: the dome turns 1 degree toward its target, the shutter moves 1 %
    private static void Tick()
    {
        lock (_Lock)
        {
            double d = (_Target - _Angle + 540) % 360 - 180, step = 0;
            switch (_DomeState)
            {
                case 1 or 9 when Math.Abs(d) <= 1: _Angle = _Target; _DomeState = 0; break;
                case 1 or 9: step = Math.Sign(d); break;
                case 2 or 3: step = _Rate * 360 / 86164 / 10; break;
                case 4: step = -1; break;
                case 5 or 8: step = 1; break;
            }
            if (_DomeState == 8 && ++_Calibrated >= 360) _DomeState = 0;
            _Angle = (_Angle + step + 360) % 360;
            _Direction = step > 0 ? 1 : step < 0 ? 2 : 0;
            if (_Shutter == 2 && (_Fraction = Math.Min(1, _Fraction + 0.01)) >= 1) _Shutter = 0;
            if (_Shutter == 3 && (_Fraction = Math.Max(0, _Fraction - 0.01)) <= 0) _Shutter = 1;
        }
    }

    private static void Restore() => Array.ForEach(_Names, n => _Settings[n] = _Defaults[Array.IndexOf(_Names, n)]);

    private static bool Number(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    // A new raw pseudo-terminal, --port linked to it, and the udevadm properties of what the device is now
    private static void Attach()
    {
        _Master = posix_openpt(O_RDWR | O_NOCTTY);
        grantpt(_Master);
        unlockpt(_Master);
        string slave = Marshal.PtrToStringAnsi(ptsname(_Master));
        _Slave = open(slave, O_RDWR | O_NOCTTY); // kept open, so the pty lives while the program closes and reopens it
        var termios = new byte[256];
        tcgetattr(_Slave, termios);
        cfmakeraw(termios);
        tcsetattr(_Slave, 0, termios);
        File.Delete(_Port);
        File.CreateSymbolicLink(_Port, slave);
        var (vid, pid, model) = _Loader ? ("3592", "83e9", "Pellefen Rotation Loader") : _Kind switch
        {
            "mk2" => ("3592", "83e8", "Pellefen Observatories Rotation"),
            "shutter2" => ("0403", "6015", "Pellefen Shutter MKII"),
            "shutter3" => ("10c4", "ea60", "Pellefen Shutter Mk3"),
            _ => ("0403", "6001", "Pellefen Rotation Unit"),
        };
        string name = Path.GetFileName(_Port);
        File.WriteAllText(Path.Combine(_State, name), $"P: /devices/simulated/{name}\nN: {name}\nE: DEVNAME={_Port}\n" +
            $"E: ID_VENDOR_ID={vid}\nE: ID_MODEL_ID={pid}\nE: ID_USB_MODEL={model.Replace(' ', '_')}\nE: SUBSYSTEM=tty\n");
        Log($"{model} ({vid}:{pid}) version {_Version} on {slave}");
    }

    private static int ReadByte()
    {
        while (_Next == _Count)
        {
            _Next = 0;
            _Count = Math.Max(0, (int)read(_Master, _Buffer, _Buffer.Length));
            if (_Count == 0) Thread.Sleep(100);
        }
        return _Buffer[_Next++];
    }

    private static byte[] Read(int count)
    {
        var bytes = new byte[count];
        for (int i = 0; i < count; i++)
        {
            bytes[i] = (byte)ReadByte();
        }
        return bytes;
    }

    private static void Write(params byte[] bytes) => write(_Master, bytes, bytes.Length);

    private static void Log(string text) => Console.Error.WriteLine($"[{Path.GetFileName(_Port)} {_Kind}] {text}");

    private const int O_RDWR = 2, O_NOCTTY = 0x100;
    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
}
