// Stand-in for ZXing.Net.Mobile(.Forms): the scanner page has no camera behind it; the phone
// stand-in's "scan CODE" hands it a code through Scan, which reports it as ZXing.Net's Result.
using ZXing;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public static MobileBarcodeScanningOptions Default => new MobileBarcodeScanningOptions();

        public bool UseNativeScanning { get; set; }
        public int DelayBetweenAnalyzingFrames { get; set; }
        public int DelayBetweenContinuousScans { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options = null)
        {
            Options = options;
            IsScanning = true;
            IsAnalyzing = true;
        }

        public event ScanResultDelegate OnScanResult;

        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; }
        public bool IsAnalyzing { get; set; }
        public bool IsScanning { get; set; }

        /// <summary>The camera: a code in front of it while scanning is reported as a QR code.</summary>
        public void Scan(string code)
        {
            if (IsScanning && IsAnalyzing)
            {
                OnScanResult?.Invoke(new Result(code, null, null, BarcodeFormat.QR_CODE));
            }
        }
    }
}
