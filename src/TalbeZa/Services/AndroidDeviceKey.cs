using Android.Runtime;
using Android.Security.Keystore;
using AndroidX.Biometric;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Java.Security;
using Java.Security.Spec;
using Javax.Crypto;
using MauiPlatform = Microsoft.Maui.ApplicationModel.Platform;

namespace TalbeZa.Services;

/// <summary>
/// A hardveresen védett eszközkulcs Androidon: az Android Keystore P-256 kulcspárjának
/// privát kulcsa sosem hagyja el az eszközt, és az aláírást minden alkalommal az
/// ujjlenyomat-ellenőrzés engedélyezi (CryptoObject – ezért nem csak egy dialógus gomb).
///
/// A beléptetési kérés (nonce + ts) aláírása ezzel: a titkot a telefon sosem ismeri,
/// a kulcs magánál a hardvernél nem kinyerhető, és a kapott üzenetnek nincs értéke –
/// csak teljes eszköztábla-másolattal jelentkezni lehet.
/// </summary>
public class AndroidDeviceKey : IDeviceKey
{
    private const string KeyStoreName = "AndroidKeyStore";
    private const string Alias = "talbeza_device_key";
    /// <summary>
    /// Authenticators.BiometricStrong alone: device-credential fallback is excluded, so the key can
    /// only be unlocked by a strong fingerprint.
    /// </summary>
    private const int StrongBiometric = BiometricManager.Authenticators.BiometricStrong; // 15

    public bool IsSupported =>
        BiometricManager.From(MauiPlatform.AppContext).CanAuthenticate(StrongBiometric)
        == BiometricManager.BiometricSuccess;

    public bool HasKey => LoadKeyStore().ContainsAlias(Alias);

    // ---- párbeszédablak-ütközések (LME109) ----

    private CancellationTokenSource? pendingCancel;
    private BiometricPrompt? pendingPrompt;
    private TaskCompletionSource<byte[]>? pendingCompletion;

    public void CancelPending() => CancelPendingCore();

    /// <summary>
    /// Returns true only when a prompt was actually on screen, so the caller knows to wait before
    /// opening a new one; a pending wait without a prompt yields false.
    /// </summary>
    private bool CancelPendingCore()
    {
        var completion = pendingCompletion;
        if (completion is null || completion.Task.IsCompleted) return false;

        pendingCancel?.Cancel();
        // Superseded marks the old caller's failure as replaced by a newer request rather than a
        // user cancel.
        completion.TrySetException(new DeviceKeyException("Újrakezdve.", false)
        {
            Superseded = true,
        });
        var prompt = pendingPrompt;
        pendingPrompt = null;
        if (prompt is not null)
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Cancelling can throw if the prompt's fragment is already gone; the outcome is
                // already decided, so the error is dropped.
                try { prompt.CancelAuthentication(); } catch (Exception) { }
            });
        return prompt is not null;
    }

    public string CreateKey()
    {
        // Any previous key is removed first, so each call yields a fresh key pair and the old
        // public key stops matching.
        DeleteKey();

        var spec = new KeyGenParameterSpec
            .Builder(Alias, KeyStorePurpose.Sign)
            .SetAlgorithmParameterSpec(new ECGenParameterSpec("secp256r1"))
            .SetDigests(KeyProperties.DigestSha256)
            // Csak ujjlenyomattal használható, és az ujjlenyomatok változásakor érvénytelenedik.
            .SetUserAuthenticationRequired(true)
            .SetInvalidatedByBiometricEnrollment(true);

        // From API 30 the timeout 0 means every signature needs its own biometric check; below
        // that, -1 gives the same per-use rule.
        if (OperatingSystem.IsAndroidVersionAtLeast(30))
            spec.SetUserAuthenticationParameters(0, KeyProperties.AuthBiometricStrong);
        else
            spec.SetUserAuthenticationValidityDurationSeconds(-1);

        var generator = KeyPairGenerator.GetInstance("EC", KeyStoreName);
        generator.Initialize(spec.Build());
        var pair = generator.GenerateKeyPair();

        // The encoded public key (X.509 SubjectPublicKeyInfo) is returned in Base64 for
        // registration with the server.
        return Convert.ToBase64String(pair.Public!.GetEncoded()!);
    }

    public void DeleteKey()
    {
        var store = LoadKeyStore();
        if (store.ContainsAlias(Alias))
            store.DeleteEntry(Alias);
    }

    public async Task<byte[]> SignAsync(byte[] data, string title, string subtitle)
    {
        var key = LoadKeyStore().GetKey(Alias, null);
        var privateKey = key?.JavaCast<IPrivateKey>()
            ?? throw new DeviceKeyException("Nincs eszközkulcs. Regisztráld újra az eszközt.",
                keyInvalidated: true);

        // The signature is initialised before the prompt, because CryptoObject must carry an
        // initialised Signature that the biometric result then unlocks.
        var signature = Signature.GetInstance("SHA256withECDSA")!;
        try
        {
            signature.InitSign(privateKey);
        }
        catch (KeyPermanentlyInvalidatedException)
        {
            // Az ujjlenyomatok változtak (új ujj, leolvadás) – a kulcsot soha nem lehet visszaszerezni,
            // csak újat létrehozni és regisztrálni.
            throw new DeviceKeyException(
                "Az ujjlenyomatok megváltoztak a telefonon, ezért a kulcs biztonsági okból érvénytelen " +
                "lett. Regisztráld újra az eszközt.",
                keyInvalidated: true);
        }

        // Ha egy előző ujjlenyomat-ablak még mindig fogva tartja az alkalmazást, induláskor az
        // minden új párbeszédablakot eldob (LME109, Activity#onResume) – kivárjuk, ne próbálkozzunk rögtön.
        if (CancelPendingCore())
            await Task.Delay(400);

        // These fields are set before the wait, so a later SignAsync or CancelPending can
        // supersede this call even while it is still waiting for an activity.
        var cancel = new CancellationTokenSource();
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingCancel = cancel;
        pendingCompletion = completion;

        FragmentActivity activity;
        try
        {
            activity = await WaitForResumedActivityAsync(cancel.Token);
        }
        catch (OperationCanceledException)
        {
            throw new DeviceKeyException("Újrakezdve.", false) { Superseded = true };
        }

        // A superseding call may already have failed this completion during the wait.
        if (completion.Task.IsCompleted)
            return await completion.Task;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Checked again on the main thread, because cancellation can land between the post and
            // its run.
            if (completion.Task.IsCompleted) return;
            try
            {
                var prompt = new BiometricPrompt(activity,
                    ContextCompat.GetMainExecutor(activity),
                    new SignCallback(data, completion));
                // Stored so CancelPendingCore can dismiss this prompt.
                pendingPrompt = prompt;

                var promptInfo = new BiometricPrompt
                    .PromptInfo.Builder()
                    .SetTitle(title)
                    .SetSubtitle(subtitle)
                    .SetNegativeButtonText("Mégse")
                    .SetAllowedAuthenticators(StrongBiometric)
                    .Build();

                prompt.Authenticate(promptInfo, new BiometricPrompt.CryptoObject(signature));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });

        try
        {
            return await completion.Task;
        }
        finally
        {
            // Only the call that still owns the fields clears them; a superseding call has already
            // replaced them with its own.
            if (ReferenceEquals(pendingCompletion, completion))
            {
                pendingCompletion = null;
                pendingPrompt = null;
                pendingCancel = null;
            }
        }
    }

    /// <summary>
    /// Megvárja, amíg az alkalmazás előtérben van (Activity#onResume): ujjlenyomat-dialógust csak
    /// onResume után lehet indítani (LME109).
    ///
    /// A futó aktivitás nem statikus .NET-állapot: Android 16 alatt az újrakonfigurálásnál (más mérethatárból
    /// visszafordítás, képernyőzár) leáll, és Android a továbbfuttatáskor új példányt hoz - a statikus
    /// visszahívás elavulna, az ujjlenyomat-kérés pedig belefagyna (LME155).
    /// </summary>
    private static async Task<FragmentActivity> WaitForResumedActivityAsync(CancellationToken token)
    {
        // Polls every 300 ms until a resumed FragmentActivity exists; it ends only by success or
        // by the token being cancelled.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var activity = await MainThread.InvokeOnMainThreadAsync<FragmentActivity?>(() =>
            {
                // The activity is re-read each time, because Android may recreate it between
                // polls.
                var current = MauiPlatform.CurrentActivity as FragmentActivity;
                return current is not null
                       && current.Lifecycle.CurrentState.IsAtLeast(AndroidX.Lifecycle.Lifecycle.State.Resumed)
                    ? current
                    : null;
            });
            if (activity is not null) return activity;
            await Task.Delay(300, token);
        }
    }

    private static KeyStore LoadKeyStore()
    {
        var store = KeyStore.GetInstance(KeyStoreName)!;
        // The Android keystore needs Load(null) before use; there is no file or password.
        store.Load(null);
        return store;
    }

    private sealed class SignCallback : BiometricPrompt.AuthenticationCallback
    {
        private readonly byte[] data;
        private readonly TaskCompletionSource<byte[]> completion;

        public SignCallback(byte[] data, TaskCompletionSource<byte[]> completion)
        {
            this.data = data;
            this.completion = completion;
        }

        public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
        {
            try
            {
                // The Signature inside the result is the one unlocked by the fingerprint; only it
                // may sign here.
                var signature = result.CryptoObject!.Signature!;
                signature.Update(data);
                completion.TrySetResult(signature.Sign()!);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        public override void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString)
        {
            // User cancel and the negative button give the same short message; ErrorCanceled is
            // flagged separately as a system-side abort.
            var byUser = errorCode is BiometricPrompt.ErrorUserCanceled or BiometricPrompt.ErrorNegativeButton;
            var bySystem = errorCode == BiometricPrompt.ErrorCanceled;
            var message = byUser
                ? "Megszakítva."
                : bySystem
                    ? "A belépés megszakadt."
                    : errString.ToString();

            completion.TrySetException(new DeviceKeyException(message, false)
            {
                CanceledBySystem = bySystem,
            });
        }

        public override void OnAuthenticationFailed()
        {
            // Nem ismerhető fel az ujj: a rendszer újrapróbálkozást kínál, döntés nincs még.
        }
    }
}
