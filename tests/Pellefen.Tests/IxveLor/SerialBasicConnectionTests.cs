/*
 * Opens a pseudo-terminal pair through libc and points SerialBasicConnection at the slave side.
 * The test writes the device's bytes into the master side, some at once and some from a thread
 * after 100 ms. This checks that ReadBytes keeps reading until its count is met and times out when
 * it is not. It needs a libc that provides these calls.
 */
using System.Runtime.InteropServices;
using PrivoNex.USB.Ports;
using Xunit;

namespace Pellefen.Tests.IxveLor;

/// <summary>
/// SerialBasicConnection on the slave side of a pseudo-terminal; the test writes the device's bytes to the master side.
/// </summary>
public class SerialBasicConnectionTests : IDisposable
{
    private readonly int _Master = posix_openpt(2 /* O_RDWR */ | 0x100 /* O_NOCTTY */);
    private readonly SerialBasicConnection _Connection;

    public SerialBasicConnectionTests()
    {
        // grantpt and unlockpt must both run before the slave path from ptsname can be opened.
        grantpt(_Master);
        unlockpt(_Master);
        _Connection = new SerialBasicConnection(Marshal.PtrToStringAnsi(ptsname(_Master)));
    }

    public void Dispose()
    {
        _Connection.Dispose();
        close(_Master);
    }

    [Fact]
    public void BytesArrivingInPartsAreReadUntilTheCountIsReached_OrTimeOut()
    {
        Send(1, 2);
        Thread later = SendLater(3, 4, 5, 6, 7);
        var data = new byte[5];

        _Connection.ReadBytes(data, 1, 4);
        // Two bytes were already there and two came later; offset 1 leaves data[0] at 0.
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, data);

        later.Join();
        later = SendLater(8);
        var rest = new byte[4];
        // 5, 6 and 7 stayed buffered from the earlier write, and 8 completes the four.
        _Connection.ReadBytes(rest);
        later.Join();
        Assert.Equal(new byte[] { 5, 6, 7, 8 }, rest);

        Send(9);
        // Only one of the two bytes ever arrives.
        Assert.Throws<TimeoutException>(() => _Connection.ReadBytes(new byte[2]));
    }

    private void Send(params byte[] bytes) => write(_Master, bytes, bytes.Length);

    // A thread of its own: the thread pool may be busy with the other tests' polling
    private Thread SendLater(params byte[] bytes)
    {
        Thread thread = new Thread(() => { Thread.Sleep(100); Send(bytes); });
        thread.Start();
        return thread;
    }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
}
