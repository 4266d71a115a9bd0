/*
 * Runs Core.Dome against a FakeConnection that answers VER, HOME, RELAYP and the V poll with fixed
 * lines and acknowledges every other line with "A". The tests check the lines sent for commands,
 * settings and reads, and the poll line that depends on the version. They also check how a DRO
 * line is parsed into DroData. The culture is de-DE throughout, so any number written or read with
 * the current culture would show up.
 */
using System.Globalization;
using Pellefen.Core;
using Xunit;

namespace Pellefen.Tests.IxveLor;

/// <summary>
/// Core.Dome over a fake serial device, in a culture that writes 123,5: the device must still get en-US numbers.
/// </summary>
public sealed class DomeTests : IDisposable
{
    /// <summary>
    /// Read in order as angle, dome state, sidereal, target, direction and shutter state. Then 500,
    /// 12100, 350 and 25000 become percent 0.5, voltage 12.1, current 0.35 and temperature 25.0,
    /// each divided by 1000. Encoder 4000 and charge 1200 stay as they are, relay 1 is Active, and
    /// 3 becomes two DomeError flags together.
    /// </summary>
    private const string Dro = "123.4 1 0.5 200.5 1 1 500 12100 350 4000 25000 1200 1 3";
    private readonly CultureInfo? _Default = CultureInfo.DefaultThreadCurrentCulture;
    private readonly CultureInfo _Current = CultureInfo.CurrentCulture;

    public DomeTests()
    {
        // The default thread culture is set too, because Dome polls from a timer, whose threads
        // would not see CurrentCulture alone.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
    }

    public void Dispose()
    {
        CultureInfo.DefaultThreadCurrentCulture = _Default;
        CultureInfo.CurrentCulture = _Current;
    }

    private static Func<string, string> Device(string version) => line => line switch
    {
        "VER" => version,
        "HOME" => "45.5",
        "RELAYP" => "1",
        "V" or "V 1" => Dro,
        _ => "A"
    };

    private static bool IsPoll(string line) => line == "V" || line.StartsWith("V ");

    private static DroData NextDro(Dome dome)
    {
        // TrySetResult is used because every later poll raises NewDroData again.
        var received = new TaskCompletionSource<DroData>();
        dome.NewDroData += (s, e) => received.TrySetResult(e.DroData);
        Assert.True(received.Task.Wait(5000), "no V poll answered");
        return received.Task.Result;
    }

    [Fact]
    public void CommandsAndSettingsReachTheDeviceAsLines()
    {
        var fake = new FakeConnection(Device("1.49"));
        using var dome = new Dome(fake);
        var changed = new List<string>();
        dome.SettingChanged += (s, e) => changed.Add(e.SettingName);

        dome.GoToAngle(123.5);
        dome.RotateLeft();
        dome.RelayAutoOpen = true;
        dome.BluetoothBond = false;
        dome.ShutterTimeout = 30;
        dome.EncRev = 0.25;
        double home = dome.HomeAngle;
        bool polarity = dome.RelayPolarity;

        // Polls run at the same time and are filtered out. VER comes first, sent while Dome is
        // built, and HOME and RELAYP come from the two getters.
        Assert.Equal(new[] { "VER", "GO 123.5", "ROT L", "AUTOOPEN 1", "BBOND 0", "STIMEOUT 30", "ENCREV 0.25", "HOME", "RELAYP" },
            fake.Lines.Where(l => !IsPoll(l)));
        // GoToAngle and RotateLeft are commands, not settings, so they raise no SettingChanged.
        Assert.Equal(new[] { "RelayAutoOpen", "BluetoothBond", "ShutterTimeout", "EncRev" }, changed);
        Assert.Equal(1.49, dome.Version);
        Assert.Equal(45.5, home);
        Assert.True(polarity);
    }

    [Theory]
    [InlineData("1.48", "V")]
    [InlineData("1.49", "V 1")]
    public void VPollGainsItsArgumentFromVersion149(string version, string poll)
    {
        var fake = new FakeConnection(Device(version));
        using var dome = new Dome(fake);

        NextDro(dome);

        Assert.Equal(poll, fake.Lines.First(IsPoll));
    }

    [Fact]
    public void DroLineIsParsedIntoDroData()
    {
        using var dome = new Dome(new FakeConnection(Device("1.49")));

        var dro = NextDro(dome);

        Assert.Same(dro, dome.DroData);
        Assert.Equal(123.4, dro.Angle);
        Assert.Equal(DomeState.Goto, dro.DomeState);
        Assert.Equal(0.5, dro.Sidereal);
        Assert.Equal(200.5, dro.TargetAngle);
        Assert.Equal(Direction.Clockwise, dro.Direction);
        Assert.Equal(ShutterState.Closed, dro.ShutterState);
        Assert.Equal(0.5, dro.ShutterPercent);
        Assert.Equal(12.1, dro.ShutterVoltage);
        Assert.Equal(0.35, dro.ShutterCurrent);
        Assert.Equal(4000, dro.EncoderCount);
        Assert.Equal(25.0, dro.ShutterTemperature);
        Assert.Equal(1200, dro.ShutterAccCharge);
        Assert.Equal(RelayState.Active, dro.RelayState);
        Assert.Equal(DomeError.ShutterLimits | DomeError.ShutterBatteryIC, dro.DomeError);

        // An older controller: nine fields, no shutter position (-1).
        var old = new DroData("10 0 0 0 0 5 -1 0 0");
        Assert.Equal(ShutterState.Unknown, old.ShutterState);
        Assert.Equal(0, old.ShutterPercent);
        Assert.Null(old.EncoderCount);
        Assert.Null(old.RelayState);
    }
}
