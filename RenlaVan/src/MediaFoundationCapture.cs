using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Camera capture through Media Foundation, run inside the camera worker: the video capture
/// sources, and RGB32 frames of one of them as JPEG. The COM interfaces are called through their
/// vtable slots (IUnknown takes slots 0-2).
/// </summary>
internal sealed unsafe class MediaFoundationCapture : IDisposable {
    private const int MaxJpegBytes = 400000, MaxSide = 1920, FirstVideoStream = unchecked((int)0xFFFFFFFC), FrameMilliseconds = 100;
    private static readonly Guid SourceType = new Guid("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3"), VideoCapture = new Guid("8ac3587a-4ae7-42d8-99e0-0a6013eef90f"),
        FriendlyName = new Guid("60d0e559-52f8-4fa2-bbce-acdb34a8ec01"), SymbolicLink = new Guid("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f"),
        MediaSource = new Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66"), VideoProcessing = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d"),
        MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"), Video = new Guid("73646976-0000-0010-8000-00aa00389b71"),
        Subtype = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"), Rgb32 = new Guid("00000016-0000-0010-8000-00aa00389b71"),
        FrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d"), DefaultStride = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private IntPtr activate, reader;
    private int width, height, stride, lastFrame;
    public string DeviceId { get; private set; }
    public string Name { get; private set; }

    /// <summary>
    /// Short text for the user, without internals.
    /// </summary>
    public static string FriendlyError(Exception error) {
        while (error is AggregateException && error.InnerException != null) error = error.InnerException;
        if (error is COMException) switch ((uint)error.HResult) {
            case 0x80070005: return "Windows privacy settings do not allow desktop apps to use the camera";
            case 0xC00D3704: return "The camera could not start; another app may be using it";
            case 0xC00D3EA2: return "The camera was disconnected";
            case 0xC00D3EA3: return "Another app took over the camera";
            case 0xC00D3E85: return "The camera was shut down";
            default: return "The camera stopped working";
        }
        if (error is DllNotFoundException || error is EntryPointNotFoundException || error is NotImplementedException) return "Media Foundation is unavailable on this computer";
        if (error is TimeoutException) return "The camera did not respond in time";
        if (error is OperationCanceledException) return "Camera operation was cancelled";
        if (error is UnauthorizedAccessException) return "Camera worker could not be verified";
        // The camera code's own messages (and the worker's, passed on by the parent).
        if (error.GetType() == typeof(InvalidOperationException)) return error.Message;
        if (error is IOException || error is ObjectDisposedException) return "Camera worker stopped unexpectedly";
        return "Camera is unavailable";
    }

    public static IList<CameraDevice> List() {
        var devices = new List<CameraDevice>();
        Enumerate((item, id, name) => { devices.Add(new CameraDevice(id, name)); return false; });
        return devices;
    }

    public static MediaFoundationCapture Open(string deviceId) {
        var capture = new MediaFoundationCapture();
        Enumerate((item, id, name) => { if (capture.activate != IntPtr.Zero || id != deviceId) return false; capture.activate = item; capture.DeviceId = id; capture.Name = name; return true; });
        if (capture.activate == IntPtr.Zero) throw new InvalidOperationException("The selected camera was not found");
        try { capture.Start(); } catch { capture.Dispose(); throw; }
        return capture;
    }

    /// <summary>
    /// Blocks until the next sample, at most ten a second, and returns it as a JPEG of at most
    /// 400 KB whose sides are at most 1920.
    /// </summary>
    public byte[] Next(out int frameWidth, out int frameHeight) {
        while (true) {
            int actual, flags; long time; IntPtr sample = IntPtr.Zero;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int, int, int*, int*, long*, IntPtr*, int>)Slot(reader, 9))(reader, FirstVideoStream, 0, &actual, &flags, &time, &sample));
            // MF_SOURCE_READERF_ERROR and _ENDOFSTREAM end the capture; no sample is a stream tick.
            if ((flags & 3) != 0) { if (sample != IntPtr.Zero) Marshal.Release(sample); throw new COMException("Camera stream ended", unchecked((int)0xC00D3E84)); }
            if (sample == IntPtr.Zero) continue;
            try {
                if (unchecked(Environment.TickCount - lastFrame) < FrameMilliseconds) continue;
                lastFrame = Environment.TickCount;
                return Encode(sample, out frameWidth, out frameHeight);
            } finally { Marshal.Release(sample); }
        }
    }

    public void Dispose() {
        if (reader != IntPtr.Zero) { Marshal.Release(reader); reader = IntPtr.Zero; }
        if (activate != IntPtr.Zero) { ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(activate, 34))(activate); Marshal.Release(activate); activate = IntPtr.Zero; }
    }

    private void Start() {
        IntPtr source, attributes, created, type, current = IntPtr.Zero; Guid iid = MediaSource;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)Slot(activate, 33))(activate, &iid, &source));
        try {
            Check(MFCreateAttributes(out attributes, 1));
            try { SetUInt32(attributes, VideoProcessing, 1); Check(MFCreateSourceReaderFromMediaSource(source, attributes, out created)); reader = created; }
            finally { Marshal.Release(attributes); }
        } finally { Marshal.Release(source); }
        Check(MFCreateMediaType(out type));
        try {
            SetGuid(type, MajorType, Video); SetGuid(type, Subtype, Rgb32);
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, IntPtr, int>)Slot(reader, 7))(reader, FirstVideoStream, IntPtr.Zero, type));
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr*, int>)Slot(reader, 6))(reader, FirstVideoStream, &current));
            ulong size; int value; Guid key = FrameSize;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong*, int>)Slot(current, 8))(current, &key, &size));
            width = (int)(size >> 32); height = (int)(size & 0xffffffff); key = DefaultStride;
            stride = ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int*, int>)Slot(current, 7))(current, &key, &value) >= 0 ? value : width * 4;
        } finally { Marshal.Release(type); if (current != IntPtr.Zero) Marshal.Release(current); }
    }

    private byte[] Encode(IntPtr sample, out int frameWidth, out int frameHeight) {
        IntPtr buffer, data; int maximum, length;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Slot(sample, 41))(sample, &buffer));
        try {
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int*, int*, int>)Slot(buffer, 3))(buffer, &data, &maximum, &length));
            try {
                int row = Math.Abs(stride);
                if (width < 1 || height < 1 || length < row * height) throw new COMException("Camera frame is incomplete", unchecked((int)0x80004005));
                // A negative stride marks a bottom-up image, whose first row is the last in memory.
                using (var image = new Bitmap(width, height, stride, PixelFormat.Format32bppRgb, stride < 0 ? data + row * (height - 1) : data)) return Jpeg(image, out frameWidth, out frameHeight);
            } finally { ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(buffer, 4))(buffer); }
        } finally { Marshal.Release(buffer); }
    }

    private static byte[] Jpeg(Bitmap image, out int frameWidth, out int frameHeight) {
        double scale = Math.Min(1.0, (double)MaxSide / Math.Max(image.Width, image.Height));
        frameWidth = Math.Max(1, (int)(image.Width * scale)); frameHeight = Math.Max(1, (int)(image.Height * scale));
        var codec = ImageCodecInfo.GetImageEncoders().First(value => value.FormatID == ImageFormat.Jpeg.Guid);
        using (var scaled = new Bitmap(image, frameWidth, frameHeight))
            for (long quality = 85; quality > 0; quality -= 20)
                using (var stream = new MemoryStream()) using (var parameters = new EncoderParameters(1)) {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    scaled.Save(stream, codec, parameters);
                    if (stream.Length <= MaxJpegBytes) return stream.ToArray();
                }
        throw new InvalidOperationException("Camera frame is too large");
    }

    /// <summary>
    /// Starts Media Foundation and offers each video capture source (IMFActivate) with its id and
    /// name; a source that keep takes is not released.
    /// </summary>
    private static void Enumerate(Func<IntPtr, string, string, bool> keep) {
        Check(MFStartup(0x20070, 0));
        IntPtr attributes, array; int count;
        Check(MFCreateAttributes(out attributes, 1));
        try { SetGuid(attributes, SourceType, VideoCapture); Check(MFEnumDeviceSources(attributes, out array, out count)); }
        finally { Marshal.Release(attributes); }
        try {
            for (int i = 0; i < count; i++) {
                IntPtr item = Marshal.ReadIntPtr(array, i * IntPtr.Size); bool kept = false;
                try { kept = keep(item, CameraIds.FromSymbolicLink(Text(item, SymbolicLink)), Text(item, FriendlyName)); }
                finally { if (!kept) Marshal.Release(item); }
            }
        } finally { Marshal.FreeCoTaskMem(array); }
    }

    private static IntPtr Slot(IntPtr unknown, int index) { return (*(IntPtr**)unknown)[index]; }
    private static void Check(int result) { if (result < 0) throw new COMException("Media Foundation call failed", result); }
    private static string Text(IntPtr attributes, Guid key) {
        IntPtr text; uint length;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, uint*, int>)Slot(attributes, 13))(attributes, &key, &text, &length));
        try { return Marshal.PtrToStringUni(text, (int)length); } finally { Marshal.FreeCoTaskMem(text); }
    }
    private static void SetUInt32(IntPtr attributes, Guid key, int value) { Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int, int>)Slot(attributes, 21))(attributes, &key, value)); }
    private static void SetGuid(IntPtr attributes, Guid key, Guid value) { Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)Slot(attributes, 24))(attributes, &key, &value)); }

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateAttributes(out IntPtr attributes, int size);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IntPtr type);
    [DllImport("mf.dll")]
    private static extern int MFEnumDeviceSources(IntPtr attributes, out IntPtr sources, out int count);
    [DllImport("mfreadwrite.dll")]
    private static extern int MFCreateSourceReaderFromMediaSource(IntPtr source, IntPtr attributes, out IntPtr reader);
}
