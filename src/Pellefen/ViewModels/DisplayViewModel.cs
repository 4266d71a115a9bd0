/*
 * Polls a dome's display and turns each capture into a bitmap the window can bind to. The
 * constructor picks the dome, takes one screenshot at once and starts a 250 ms timer. Each tick
 * stops the timer, refreshes Buffer and Image, and restarts the timer only if WindowClosing has
 * not run. _Timer also serves as the lock object, so a restart and a close cannot interleave.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Pellefen.Core.Direct;
using ReactiveUI;
using SkiaSharp;
using System;
using System.IO;
using System.Timers;

namespace Pellefen.ViewModels
{
    public class DisplayViewModel : ViewModelBase
    {
        #region Internal Variables

        private DirectDome _Dome;
        private PrivoNex.USB.EsDevice _Device;
        private byte[] _Buffer;
        private Bitmap _Image;
        private System.Timers.Timer _Timer;
        private bool _Closed;

        #endregion

        #region Constructor, Destructor

        public DisplayViewModel()
        {
            // Only the first DirectDome in the list is considered, because the loop breaks there.
            // If that dome's connection is not an EsDevice, the constructor throws even when a
            // later dome would match.
            var device = default(PrivoNex.USB.EsDevice);
            var domes = GlobalDevices.Domes;
            if (domes == null) throw new InvalidOperationException("No domes");
            foreach (var dome in domes)
            {
                if (dome is DirectDome direct)
                {
                    _Dome = direct;
                    device = direct.Connection as PrivoNex.USB.EsDevice;
                    break;
                }
            }
            if (device == null || _Dome == null) throw new InvalidOperationException("No direct dome");

            // Everything is fine
            _Device = device;

            // Update now
            UpdateBuffer();

            // Prepare the timer
            _Timer = new System.Timers.Timer(250);
            // With no synchronizing object, Elapsed fires on a thread-pool thread. From here on,
            // UpdateBuffer and its change notifications run off the UI thread.
            _Timer.Elapsed += Timer_Elapsed;
            _Timer.Start();
        }

        #endregion

        #region Public Properties

        public DirectDome Dome
        {
            get => _Dome;
        }

        public byte[] Buffer
        {
            get => _Buffer;
        }

        public Bitmap Image
        {
            get => _Image;
        }

        #endregion

        #region Public Methods

        public void WindowClosing()
        {
            lock (_Timer)
            {
                // Stop the timer, and keep a running tick from starting it again
                _Closed = true;
                _Timer.Stop();
                _Timer.Dispose();
            }
        }
        #endregion

        #region Timer

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps a slow screenshot from overlapping the next tick. The 250 ms
            // are then counted from the end of each update, not from the previous tick.
            _Timer.Stop();
            UpdateBuffer();
            lock (_Timer)
            {
                // If the window closed while the update ran, the timer has already been disposed
                // and must stay stopped.
                if (!_Closed)
                {
                    _Timer.Start();
                }
            }
        }
        #endregion

        #region Buffer

        private void UpdateBuffer()
        {
            // Get a buffer
            _Buffer = _Dome.GetScreenshot();

            // Derive the image
            var previous = _Image;
            _Image = GenerateImage();

            // Indicate that the buffer and image are changed
            this.RaisePropertyChanged(nameof(Buffer));
            this.RaisePropertyChanged(nameof(Image));

            // The window shows the new image by the time this runs
            Dispatcher.UIThread.Post(() => previous?.Dispose());
        }

        #endregion

        #region Image

        private Bitmap GenerateImage()
        {
            if (_Buffer == null) throw new InvalidOperationException("No buffer");
            // The buffer is read as display pages. Each byte is a column of 8 vertical pixels with
            // bit 0 at the top, and 128 bytes fill one 8-row band. For example, byte 0 sets column
            // 0 rows 0 to 7, byte 127 sets column 127, and byte 128 wraps to column 0 rows 8 to
            // 15.
            using var temp = new SKBitmap(128, 64, false);
            var backColour = new SKColor(138, 160, 181);
            var forColour = new SKColor(70, 77, 153);
            int index = 0;
            int bit = 0;
            for (int ctr = 0; ctr < _Buffer.Length; ctr++)
            {
                int pbit = bit;
                for (int h = 0; h < 8; h++)
                {
                    var co = ((_Buffer[ctr] & (1 << h)) != 0) ? forColour : backColour;
                    temp.SetPixel(index, bit, co);
                    bit++;
                }
                index++;
                bit = pbit;
                if (index >= 128)
                {
                    index = 0;
                    bit += 8;
                }
            }
            // Each source pixel becomes a 10 by 10 block, and scaling with no filtering keeps the
            // block edges hard.
            using var zoom = new SKBitmap(1280, 640, false);
            temp.ScalePixels(zoom, SKFilterQuality.None);
            using (var data = zoom.Encode(SKEncodedImageFormat.Png, 100).AsStream(true))
            {
                return new Bitmap(data);
            }
        }

        #endregion
    }
}
