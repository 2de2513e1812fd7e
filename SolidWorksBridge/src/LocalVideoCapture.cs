/*
 * Records a fixed rectangle of one display into an MJPEG AVI at 5 frames per second on its own
 * background STA thread. The constructor checks the region and derives an even output size, Start
 * launches Record and blocks until the first frame is written or recording fails, and Finish stops
 * the thread and validates the result. Record grabs the screen with StretchBlt, JPEG-encodes each
 * frame and writes it as a keyframe, logging its time. Any error, limit, display change or timing
 * gap ends the loop and is kept in failure for Start or Finish to rethrow.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SybeTo {
  /// <summary>Records the pinned CAD window directly into a standard AVI file.</summary>
  internal sealed class LocalVideoCapture : IDisposable {
    /// <summary>
    /// At 5 frames per second the 300-second limit also caps the frame count at 1500.
    /// </summary>
    private const int Rate = 5, MaximumWidth = 960, MaximumSeconds = 300;
    /// <summary>
    /// 90 MiB bounds the sum of encoded frames; Finish checks the finished file against a looser
    /// 100 MiB.
    /// </summary>
    private const long JpegQuality = 50, MaximumBytes = 90L * 1024 * 1024;
    private readonly string path, displayName;
    private readonly int monitor, width, height;
    private readonly Rectangle bounds, displayBounds;
    private readonly CancellationToken cancel;
    /// <summary>
    /// Set after the first written frame and again when Record exits, so Start wakes on success or
    /// on failure.
    /// </summary>
    private readonly ManualResetEventSlim ready = new ManualResetEventSlim();
    /// <summary>
    /// Unix-epoch seconds of each written frame; its count is also the index of the next frame.
    /// </summary>
    private readonly System.Collections.Generic.List<double> times = new System.Collections.Generic.List<double>();
    private readonly Stopwatch clock = new Stopwatch();
    private Thread thread;
    /// <summary>
    /// Volatile so the recording loop sees the flag Dispose sets from another thread.
    /// </summary>
    private volatile bool stopping;
    private Exception failure;

    /// <summary>
    /// Matches the AVISTREAMINFOW layout; Left, Top, Right and Bottom form the frame rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StreamInfo {
      public uint Type, Handler, Flags, Caps; public ushort Priority, Language;
      public uint Scale, Rate, Start, Length, InitialFrames, SuggestedBuffer;
      public uint Quality, SampleSize; public int Left, Top, Right, Bottom;
      public uint EditCount, FormatChanges;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo {
      public uint Size; public int Width, Height; public ushort Planes, Bits;
      public uint Compression, ImageSize; public int XResolution, YResolution;
      public uint Colors, ImportantColors;
    }
    [DllImport("avifil32.dll")] private static extern void AVIFileInit();
    [DllImport("avifil32.dll")] private static extern void AVIFileExit();
    [DllImport("avifil32.dll", CharSet = CharSet.Unicode)]
    private static extern int AVIFileOpenW(out IntPtr file, string path, uint mode, IntPtr handler);
    [DllImport("avifil32.dll", CharSet = CharSet.Unicode)]
    private static extern int AVIFileCreateStreamW(IntPtr file, out IntPtr stream, ref StreamInfo info);
    [DllImport("avifil32.dll")]
    private static extern int AVIStreamSetFormat(IntPtr stream, int position, ref BitmapInfo format, int size);
    [DllImport("avifil32.dll")]
    private static extern int AVIStreamWrite(IntPtr stream, int start, int count, byte[] data,
      int size, uint flags, IntPtr samples, IntPtr bytes);
    [DllImport("avifil32.dll")] private static extern uint AVIStreamRelease(IntPtr stream);
    [DllImport("avifil32.dll")] private static extern uint AVIFileRelease(IntPtr file);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(IntPtr target, int x, int y, int width, int height,
      IntPtr source, int sx, int sy, int sw, int sh, uint operation);
    /// <summary>
    /// Packs four characters little-endian, first character in the low byte.
    /// </summary>
    private static uint FourCC(string text) { return text[0] | (uint)text[1] << 8 | (uint)text[2] << 16 | (uint)text[3] << 24; }
    /// <summary>
    /// Wall-clock time, so a backward clock change trips the continuity check in Record.
    /// </summary>
    private static double Now() { return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
    /// <summary>
    /// Any nonzero HRESULT becomes an IOException carrying its hex code.
    /// </summary>
    private static void Check(int result, string operation) {
      if (result != 0) throw new IOException(operation + " failed (0x" + result.ToString("X8") + ").");
    }

    internal LocalVideoCapture(string file, int display, Rectangle region, CancellationToken token) {
      path = file; monitor = display; cancel = token;
      Screen screen = Screen.AllScreens[monitor];
      displayBounds = screen.Bounds; bounds = region; displayName = screen.DeviceName;
      // The region must lie wholly inside the one chosen display.
      if (!displayBounds.Contains(bounds)) throw new IOException("The CAD recording view crosses display boundaries.");
      // Width is capped at 960 and made even, height scaled to match and made even: a 1001x600
      // region gives 960 and 600*960/1001 = 575.4, truncated to 575, then 574.
      width = Math.Min(MaximumWidth, bounds.Width) / 2 * 2;
      height = (int)((double)bounds.Height * width / bounds.Width) / 2 * 2;
      // Rejects regions under 2 pixels wide and tall narrow regions whose scaled height passes
      // 2160.
      if (width < 2 || height < 2 || height > 2160)
        throw new IOException("Display dimensions exceed the local recorder limit.");
      if (File.Exists(path)) throw new IOException("The local video file already exists.");
    }
    internal double Elapsed { get { return clock.Elapsed.TotalSeconds; } }
    /// <summary>
    /// The caller passes the current placement; any move, resize or display switch throws.
    /// </summary>
    internal void ValidateRegion(int display, Rectangle region) {
      if (display != monitor || region != bounds)
        throw new IOException("The CAD recording window moved or resized.");
    }

    internal void Start() {
      thread = new Thread(Record) { IsBackground = true, Name = "CAD local video" };
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      // On timeout Dispose tries to stop the thread first; when ready was set by Record's exit,
      // failure holds the cause.
      if (!ready.Wait(10000)) { Dispose(); throw new IOException("The local screen recorder did not start."); }
      if (failure != null) throw new IOException("Local screen recording failed.", failure);
    }

    private void Record() {
      IntPtr file = IntPtr.Zero, stream = IntPtr.Zero; bool initialized = false;
      try {
        AVIFileInit(); initialized = true;
        // 0x1001 is OF_CREATE | OF_WRITE, creating the file for writing.
        Check(AVIFileOpenW(out file, path, 0x1001, IntPtr.Zero), "Creating the local video");
        // Scale 1 over Rate 5 sets 5 frames per second.
        StreamInfo video = new StreamInfo { Type = FourCC("vids"), Handler = FourCC("MJPG"),
          Scale = 1, Rate = (uint)Rate, Quality = uint.MaxValue, Right = width,
          Bottom = height, Name = "SolidWorks build" };
        Check(AVIFileCreateStreamW(file, out stream, ref video), "Creating the video stream");
        // ImageSize is the uncompressed 24-bit size, 960x540 giving 1,555,200 bytes.
        BitmapInfo format = new BitmapInfo { Size = 40, Width = width, Height = height,
          Planes = 1, Bits = 24, Compression = FourCC("MJPG"), ImageSize = (uint)(width * height * 3) };
        Check(AVIStreamSetFormat(stream, 0, ref format, Marshal.SizeOf(typeof(BitmapInfo))), "Setting the video format");
        // First throws if GDI+ has no JPEG encoder.
        ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        clock.Start();
        long bytes = 0;
        using (EncoderParameters parameters = new EncoderParameters(1)) {
          parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
          while (!stopping) {
            // Cancellation throws out of the loop and is kept as failure like any other error.
            cancel.ThrowIfCancellationRequested();
            if (clock.Elapsed.TotalSeconds > MaximumSeconds || times.Count >= MaximumSeconds * Rate)
              throw new IOException("Local recording exceeded its time limit.");
            // Displays are listed again every frame; index, device name and bounds must all still
            // match.
            Screen[] screens = Screen.AllScreens;
            if (monitor >= screens.Length || screens[monitor].DeviceName != displayName ||
                screens[monitor].Bounds != displayBounds)
              throw new IOException("The recording display changed.");
            double now = Now();
            // Times must strictly rise and no gap may exceed 0.5 seconds, against a normal 0.2;
            // the first frame is exempt.
            if (times.Count > 0 && (now <= times[times.Count - 1] || now - times[times.Count - 1] > .5))
              throw new IOException("Local recording lost continuous frame coverage.");
            Stopwatch frame = Stopwatch.StartNew();
            using (Bitmap image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
              using (Graphics graphics = Graphics.FromImage(image)) {
                // GetDC of a null window is the whole screen, so bounds is read in screen
                // coordinates.
                IntPtr target = graphics.GetHdc(), screen = GetDC(IntPtr.Zero);
                try {
                  // 0x40CC0020 is SRCCOPY | CAPTUREBLT, scaling the region into the width by
                  // height bitmap.
                  if (!StretchBlt(target, 0, 0, width, height, screen, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x40CC0020))
                    throw new IOException("The desktop could not be recorded.");
                } finally { ReleaseDC(IntPtr.Zero, screen); graphics.ReleaseHdc(target); }
              }
              using (MemoryStream buffer = new MemoryStream()) {
                image.Save(buffer, encoder, parameters);
                byte[] data = buffer.ToArray();
                // Running total checked before the frame is written, so an oversized frame is
                // never stored.
                bytes += data.LongLength;
                if (bytes > MaximumBytes)
                  throw new IOException("Local recording exceeded its transfer size limit.");
                // 0x10 is AVIIF_KEYFRAME; every JPEG frame stands alone.
                Check(AVIStreamWrite(stream, times.Count, 1, data, data.Length, 0x10, IntPtr.Zero, IntPtr.Zero), "Writing a video frame");
                times.Add(now); ready.Set();
              }
            }
            // Sleeps out the rest of the 200 ms period, at least 1 ms, in 10 ms slices that end
            // early once stopping is set: a 70 ms frame waits 130 ms.
            for (int wait = Math.Max(1, 1000 / Rate - (int)frame.ElapsedMilliseconds); wait > 0 && !stopping; wait -= 10)
              Thread.Sleep(Math.Min(10, wait));
          }
        }
      } catch (Exception error) { failure = error; }
      finally {
        // Releases the stream, then the file, then the library, each only if it was acquired.
        if (stream != IntPtr.Zero) AVIStreamRelease(stream);
        if (file != IntPtr.Zero) AVIFileRelease(file);
        if (initialized) AVIFileExit();
        ready.Set();
      }
    }
    internal object Finish() {
      Dispose();
      if (failure != null) throw new IOException("Local screen recording failed: " + failure.Message, failure);
      // Fewer than 3 frames or a file over 100 MiB is rejected.
      if (times.Count < 3 || new FileInfo(path).Length > 100L * 1024 * 1024)
        throw new IOException("The local video is incomplete or too large.");
      return new { path, width, height, rate = Rate, monitor, frames = times.Count, times = times.ToArray() };
    }
    /// <summary>
    /// Signals the loop and waits up to 10 seconds; a recorder still running then makes this throw.
    /// </summary>
    public void Dispose() {
      stopping = true;
      if (thread != null && !thread.Join(10000))
        throw new IOException("The local recorder has not stopped; its video was retained.");
    }
  }
}
