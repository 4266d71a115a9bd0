/*
 * Runs DirectDome on an EsDevice whose USB side is the FirmwareDouble. The tests check that a
 * binary DRO answer is decoded and raised, and that settings go out as little-endian values. They
 * check that refused or mismatched answers become exceptions, and that unplugging is reported as
 * disconnected unless the dome is disposed. A last test checks that a 1024-byte screenshot becomes
 * the DisplayViewModel image, reached through GlobalDevices.Domes.
 */
using System.Buffers.Binary;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Pellefen.Core;
using Pellefen.Core.Direct;
using Pellefen.ViewModels;
using PrivoNex.USB;
using SkiaSharp;
using Xunit;

namespace Pellefen.Tests.Usb;

/// <summary>
/// DirectDome over the real EsDevice, with the firmware double on the USB side.
/// </summary>
public class DirectDomeTests
{
    /// <summary>
    /// Setting numbers as the firmware double keys them, used with its Setting, RefusedSetting and
    /// MismatchedSetting.
    /// </summary>
    private const byte HomeAngle = 1, ParkAngle = 2;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

    private readonly FirmwareDouble _Firmware = new();

    private DirectDome NewDome() => new(new EsDevice(_Firmware, 0x3592, 1001));

    [Fact]
    public async Task DroAnswerIsDecodedAndRaised()
    {
        var payload = new MemoryStream();
        var writer = new BinaryWriter(payload);
        writer.Write(123.25); writer.Write((byte)DomeState.Goto); writer.Write(0.5); writer.Write(270.0);
        writer.Write((byte)Direction.CounterClockwise); writer.Write((byte)ShutterState.Opening);
        // The ushort 500 reads back as ShutterPercent 0.5, the same scale as the text DRO; the
        // values 12, 3 and 20 keep the layout but are not checked.
        writer.Write((ushort)500); writer.Write((ushort)12); writer.Write(3); writer.Write(-42);
        writer.Write(20); writer.Write(7); writer.Write((byte)RelayState.ActiveCanOpen); writer.Write((byte)DomeError.ShutterLowBattery);
        _Firmware.DroPayload = payload.ToArray();
        var raised = new TaskCompletionSource<DroData>();

        using var dome = NewDome();
        dome.NewDroData += (s, e) => raised.TrySetResult(e.DroData);

        var dro = await raised.Task.WaitAsync(Wait);
        Assert.Equal(123.25, dro.Angle);
        Assert.Equal(DomeState.Goto, dro.DomeState);
        Assert.Equal(0.5, dro.Sidereal);
        Assert.Equal(270.0, dro.TargetAngle);
        Assert.Equal(Direction.CounterClockwise, dro.Direction);
        Assert.Equal(ShutterState.Opening, dro.ShutterState);
        Assert.Equal(0.5, dro.ShutterPercent);
        Assert.Equal(-42, dro.EncoderCount);
        Assert.Equal(7, dro.ShutterAccCharge);
        Assert.Equal(RelayState.ActiveCanOpen, dro.RelayState);
        Assert.Equal(DomeError.ShutterLowBattery, dro.DomeError);
        Assert.Same(dro, dome.DroData);
    }

    [Fact]
    public void SettingIsAcknowledgedOrRefused()
    {
        _Firmware.RefusedSetting = ParkAngle;
        using var dome = NewDome();
        var changed = new List<string>();
        dome.SettingChanged += (s, e) => changed.Add(e.SettingName);

        dome.HomeAngle = 181.5;

        // The double reached the device as eight little-endian bytes.
        Assert.Equal(181.5, BinaryPrimitives.ReadDoubleLittleEndian(_Firmware.Setting(HomeAngle)));
        Assert.Equal(181.5, dome.HomeAngle);
        Assert.Throws<CommandFailedException>(() => dome.ParkAngle = 90);
        // The refused ParkAngle raised no SettingChanged.
        Assert.Equal([nameof(DirectDome.HomeAngle)], changed);
    }

    [Fact]
    public void MismatchedAnswerThrows()
    {
        _Firmware.MismatchedSetting = HomeAngle;
        using var dome = NewDome();

        Assert.Throws<ResponseMismatchException>(() => dome.HomeAngle);
    }

    [Fact]
    public async Task UnpluggedDeviceIsReportedAsDisconnected()
    {
        using var dome = NewDome();
        var state = new TaskCompletionSource<bool>();
        dome.ConnectionStateChanged += (s, e) => state.TrySetResult(e.Connected);

        _Firmware.Unplugged = true;

        Assert.False(await state.Task.WaitAsync(Wait));
        // After reporting the loss, the connection stays in Reconnecting.
        Assert.True(dome.Connection.Reconnecting);
    }

    [Fact]
    public void DisposedDomeNoLongerReportsItsDevice()
    {
        var dome = NewDome();
        var reported = false;
        dome.ConnectionStateChanged += (s, e) => reported = true;

        dome.Dispose();
        _Firmware.Unplugged = true;
        // Reading after the unplug gives the device a chance to report the loss, but the disposed
        // dome raises nothing.
        dome.Connection.BulkRead(new byte[64], 100);

        Assert.False(reported);
    }

    [AvaloniaFact]
    public void ScreenshotBecomesTheDisplayImage()
    {
        // 1024 bytes are 128 columns by 8 bands of 8 rows, which makes a 128 by 64 screen.
        var screen = new byte[1024];
        screen[0] = 0x01;   // column 0, top row of the first band of 8 rows
        screen[128] = 0x80; // column 0, bottom row of the second band
        _Firmware.Screen = screen;
        using var dome = NewDome();
        GlobalDevices.Domes.Clear();
        GlobalDevices.Domes.Add(dome);
        try
        {
            var vm = new DisplayViewModel();
            var first = vm.Image;
            // Waits until a tick replaces the first image, then runs the queued UI jobs.
            SpinWait.SpinUntil(() => vm.Image != first, Wait);
            Dispatcher.UIThread.RunJobs();
            vm.WindowClosing();

            // The next tick's image takes the place of the first, which is released: it can no longer be saved
            Assert.NotSame(first, vm.Image);
            Assert.ThrowsAny<Exception>(() => first.Save(new MemoryStream()));

            Assert.Equal(screen, vm.Buffer);
            var image = new MemoryStream();
            vm.Image.Save(image);
            image.Position = 0;
            using var bitmap = SKBitmap.Decode(image);
            var fore = new SKColor(70, 77, 153);
            // Each screen pixel becomes a 10 by 10 block, so 128 × 64 scales to 1280 × 640.
            Assert.Equal((1280, 640), (bitmap.Width, bitmap.Height));
            // (5,5) lies in the block for row 0, column 0, which 0x01 sets; (5,15) is row 1, which
            // is unset; (5,155) is row 15, the 0x80 bit of band two.
            Assert.Equal(fore, bitmap.GetPixel(5, 5));
            Assert.Equal(new SKColor(138, 160, 181), bitmap.GetPixel(5, 15));
            Assert.Equal(fore, bitmap.GetPixel(5, 155));
        }
        finally
        {
            // Clearing the list again keeps later tests from seeing this dome.
            GlobalDevices.Domes.Clear();
        }
    }
}
