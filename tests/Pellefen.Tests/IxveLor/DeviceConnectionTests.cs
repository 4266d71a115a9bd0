/*
 * Drives DeviceConnection over a FakeConnection whose Answer function plays the device. Throwing
 * TimeoutException plays a silent device. The tests check how a timed-out command leads to a W8KE
 * line, a buffer clear and a retry. They also check how TimeoutCount grows and resets, when
 * ConnectionStateChanged fires, and which ConnectionData events pass the Filter. Answer is swapped
 * between steps, so each test is a sequence against one connection.
 */
using PrivoNex.USB.Ports;
using Xunit;

namespace Pellefen.Tests.IxveLor;

public class DeviceConnectionTests
{
    [Fact]
    public void TimeoutReconnectsAndRetriesOrGivesUpWhenTheReconnectFails()
    {
        int silent = 1; // the first VER goes unanswered
        // The && means silent-- runs only for VER lines: the first VER sees 1 > 0 and times out,
        // and the second sees 0 > 0 and gets "1.50".
        var fake = new FakeConnection(line => line == "VER" && silent-- > 0 ? throw new TimeoutException() : line == "VER" ? "1.50" : "A");
        using var connection = new DeviceConnection(fake);

        var answer = connection.SendLineGetResponse("VER");

        Assert.Equal("1.50", answer?.InputString);
        // The timeout leads to W8KE, answered "A", then one ClearBuffers and the same VER again.
        Assert.Equal(new[] { "VER", "W8KE", "VER" }, fake.Lines);
        Assert.Equal(1, fake.Clears);
        Assert.Equal(0, connection.TimeoutCount);

        fake.Answer = _ => throw new TimeoutException();

        // With every line silent, the W8KE after SERIAL also times out, so no retry follows and
        // the call gives null.
        Assert.Null(connection.SendLineGetLine(new CommandBuilder("SERIAL")));
        Assert.Equal(new[] { "SERIAL", "W8KE" }, fake.Lines.Skip(3));
        Assert.Equal(1, connection.TimeoutCount);
    }

    [Fact]
    public void StateChangesWhenTimeoutsReachTheBoundAndWhenAnAnswerComesBack()
    {
        var fake = new FakeConnection(_ => "A");
        using var connection = new DeviceConnection(fake);
        var states = new List<bool>();
        connection.ConnectionStateChanged += (s, e) => states.Add(e.Connected);

        Assert.True(connection.SendLineSet(new CommandBuilder("STOP")));
        Assert.Equal(new[] { true }, states);

        // The device answers the reconnect but never the command: RetryCount tries, then disconnected.
        fake.Answer = line => line == "W8KE" ? "A" : throw new TimeoutException();
        Assert.False(connection.SendLineSet(new CommandBuilder("STOP")));
        // One STOP comes from the first call and five from this one, which counts five timeouts
        // before reporting disconnected.
        Assert.Equal(1 + 5, fake.Lines.Count(l => l == "STOP"));
        Assert.Equal(5, connection.TimeoutCount);
        Assert.Equal(new[] { true, false }, states);

        fake.Answer = _ => "E,2";
        // The error answer makes the set fail, but any answer counts as the device being back, so
        // the state turns true again.
        Assert.False(connection.SendLineSet(new CommandBuilder("STOP")));
        Assert.Equal(new[] { true, false, true }, states);
    }

    [Fact]
    public void ReadOnlyResponseCountsTimeoutsAndChangesStateAlike()
    {
        var fake = new FakeConnection(_ => "1.5");
        using var connection = new DeviceConnection(fake);
        var states = new List<bool>();
        connection.ConnectionStateChanged += (s, e) => states.Add(e.Connected);

        Assert.Equal("1.5", connection.GetResponse()?.InputString);

        // GetResponse reads through ReadLine, which calls Answer with an empty line, so only the
        // W8KE reconnect gets an answer here.
        fake.Answer = line => line == "W8KE" ? "A" : throw new TimeoutException();
        Assert.Null(connection.GetResponse());
        Assert.Equal(5, connection.TimeoutCount);
        Assert.Equal(new[] { true, false }, states);

        fake.Answer = _ => "1.5";
        Assert.NotNull(connection.GetResponse());
        Assert.Equal(0, connection.TimeoutCount);
        Assert.Equal(new[] { true, false, true }, states);
    }

    [Fact]
    public void FilterDropsOnlyTheDataOfTheNamedCommands()
    {
        var fake = new FakeConnection(_ => "A");
        using var connection = new DeviceConnection(fake);
        var passed = new List<string?>();
        connection.ConnectionData += (s, e) => passed.Add(e.Sent ?? e.Received);
        connection.Filter.Add("V");

        fake.Raise("V", "dro");
        fake.Raise("V 1", "dro");
        fake.Raise("VER", "1.50");
        fake.Raise(null, "unasked");

        // "V" and "V 1" are both dropped while "VER" is kept, and data with no sent line passes.
        Assert.Equal(new[] { "VER", "unasked" }, passed);
    }
}
