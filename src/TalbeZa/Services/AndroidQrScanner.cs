/*
 * Opens the Google code scanner for QR codes only and turns its callback-based Play Services task
 * into an awaitable Task. ScanAsync sets up the scanner on the main thread and registers one
 * ScanListener for all three outcomes. The listener completes the shared TaskCompletionSource with
 * the raw code text, with null on cancel, or with an exception on failure. Errors thrown during
 * setup also end the returned task, so the caller never waits forever on a scan that never
 * started.
 */
using Android.Gms.Tasks;
using Android.Runtime;
using Xamarin.Google.MLKit.Vision.CodeScanner;
using Xamarin.Google.MLKit.Vision.Barcode.Common;
using MauiPlatform = Microsoft.Maui.ApplicationModel.Platform;

namespace TalbeZa.Services;

/// <summary>
/// QR-kód beolvasása az Android-eszközön: a Google rendszer-szintű kódolvasó modulja
/// (Google Code Scanner) önálló képernyőt nyit, így sem kamera-engedély, sem saját
/// képernyő-életciklus nem szükséges – és a telepített modult frissen tartja a Play.
/// </summary>
public class AndroidQrScanner : IQrScanner
{
    public bool IsSupported => true;

    public Task<string?> ScanAsync()
    {
        // RunContinuationsAsynchronously keeps the caller's await continuation from running inline
        // inside the Java listener callback.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var options = new GmsBarcodeScannerOptions.Builder()
                    .SetBarcodeFormats(Barcode.FormatQrCode)
                    .Build();

                var activity = MauiPlatform.CurrentActivity ?? MauiPlatform.AppContext;
                var scanner = GmsBarcodeScanning.GetClient(activity, options);

                var listener = new ScanListener(tcs);
                scanner.StartScan()
                    .AddOnSuccessListener(listener)
                    .AddOnCanceledListener(listener)
                    .AddOnFailureListener(listener);
            }
            catch (Exception ex)
            {
                // Setup errors on the main thread would otherwise be lost, so they are turned into
                // a fault of the returned task.
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    private sealed class ScanListener : Java.Lang.Object,
        IOnSuccessListener, IOnCanceledListener, IOnFailureListener
    {
        private readonly TaskCompletionSource<string?> completion;

        public ScanListener(TaskCompletionSource<string?> completion) => this.completion = completion;

        /// <summary>
        /// A null result or a barcode with no raw value yields null, the same as a cancel.
        /// </summary>
        public void OnSuccess(Java.Lang.Object? result) =>
            completion.TrySetResult(result?.JavaCast<Barcode>()?.RawValue);

        public void OnCanceled() => completion.TrySetResult(null);

        /// <summary>
        /// Only the Java exception's message is kept, wrapped in an InvalidOperationException.
        /// </summary>
        public void OnFailure(Java.Lang.Exception e) =>
            completion.TrySetException(new InvalidOperationException($"A QR-olvasó nem indult el: {e.Message}"));
    }
}
