// Stand-in: ZXing.Net.Maui (camera barcode reader view) — headless replacement, not ZXing.Net.Maui itself.
// A camera can't be had here: the view detects nothing by itself; a test raises a detection with Detect.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat { None = 0, Code128 = 1 << 4, Ean13 = 1 << 7, QrCode = 1 << 11, DataMatrix = 1 << 5 }

    public record BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; init; }
        public bool AutoRotate { get; init; }
        public bool Multiple { get; init; }
    }

    public record BarcodeResult(string Value, BarcodeFormat Format);

    public class BarcodeDetectionEventArgs(BarcodeResult[] results) : EventArgs
    {
        public BarcodeResult[] Results { get; } = results;
    }
}

namespace ZXing.Net.Maui.Readers
{
    /// <summary>What turns a camera frame into barcodes; no camera, so nothing implements it here.</summary>
    public interface IBarcodeReader
    {
        BarcodeReaderOptions Options { get; set; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions Options { get; set; } = new();
        public bool IsDetecting { get; set; } = true;
        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

        /// <summary>Not ZXing: the camera "sees" a barcode. Delivered only while detecting and when the format is wanted.</summary>
        public bool Detect(string value, BarcodeFormat format = BarcodeFormat.QrCode)
        {
            if (!IsDetecting || (Options.Formats != BarcodeFormat.None && !Options.Formats.HasFlag(format))) return false;
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs([new BarcodeResult(value, format)]));
            return true;
        }
    }

    public static class CameraViewExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}
