// Stand-in for what Android and MAUI give the app on a phone: the main thread's dispatcher and
// the platform services that throw on plain net10.0 (Preferences, DeviceInfo, AppInfo, Launcher).
// Their setters are internal, so they are set by reflection, as the platform would.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace TalbeZa.Phone;

/// <summary>Where the phone keeps its state: preferences and key in DataFolder, the camera's QR text in QrFile.</summary>
public sealed record PhoneSettings(string DataFolder, string QrFile)
{
    public string PreferencesFile => Path.Combine(DataFolder, "preferences.json");
    public string KeyFile => Path.Combine(DataFolder, "device-key.der");
}

public static class PhonePlatform
{
    /// <summary>Must run before MauiProgram.CreateMauiApp, or MainThread keeps throwing.</summary>
    public static void Install(PhoneSettings settings, ILauncher launcher)
    {
        Directory.CreateDirectory(settings.DataFolder);
        DispatcherProvider.SetCurrent(new MainThreadDispatcherProvider());
        SetInternal(typeof(Preferences), "SetDefault", new FilePreferences(settings.PreferencesFile));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new MachineDeviceInfo());
        SetInternal(typeof(AppInfo), "SetCurrent", new AssemblyAppInfo(typeof(MauiProgram).Assembly));
        SetInternal(typeof(Launcher), "SetDefault", launcher);
    }

    private static void SetInternal(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [value]);
}

/// <summary>One "main thread" that runs the work given to it in order, as a phone's UI thread.</summary>
public sealed class MainThreadDispatcherProvider : IDispatcherProvider
{
    private readonly MainThreadDispatcher dispatcher = new();

    public IDispatcher GetForCurrentThread() => dispatcher;
}

public sealed class MainThreadDispatcher : IDispatcher
{
    private readonly BlockingCollection<Action> queue = [];
    private readonly Thread thread;

    public MainThreadDispatcher()
    {
        thread = new Thread(() =>
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
        }) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => queue.Add(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    private sealed class Timer(MainThreadDispatcher dispatcher) : IDispatcherTimer
    {
        private System.Threading.Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

/// <summary>Preferences kept in a JSON file, so a registered phone stays registered across starts.</summary>
public sealed class FilePreferences(string path) : IPreferences
{
    private readonly object gate = new();

    private Dictionary<string, string> Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    private void Change(Action<Dictionary<string, string>> change)
    {
        lock (gate)
        {
            var values = Load();
            change(values);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }

    private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (gate) return Load().ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null) => Change(v => v.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) =>
        Change(v => { foreach (var k in v.Keys.Where(k => sharedName is null || k.StartsWith(sharedName + "/")).ToList()) v.Remove(k); });

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(v =>
        {
            if (value is null) v.Remove(Key(key, sharedName));
            else v[Key(key, sharedName)] = JsonSerializer.Serialize(value);
        });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (gate)
            return Load().TryGetValue(Key(key, sharedName), out var json) ? JsonSerializer.Deserialize<T>(json)! : defaultValue;
    }
}

/// <summary>This machine as the device: its name is the device name.</summary>
public sealed class MachineDeviceInfo : IDeviceInfo
{
    public string Model => "";
    public string Manufacturer => "";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.Create("Phone stand-in");
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>The app's name and version, read from its assembly.</summary>
public sealed class AssemblyAppInfo(Assembly app) : IAppInfo
{
    public string PackageName => app.GetName().Name ?? "";
    public string Name => PackageName;
    public Version Version => app.GetName().Version ?? new Version(1, 0);
    public string VersionString => Version.ToString(3);
    public string BuildString => Version.Revision.ToString();
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>The system browser: prints the address it is asked to open, and keeps it.</summary>
public sealed class ConsoleLauncher : ILauncher
{
    public List<Uri> Opened { get; } = [];

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Opened.Add(uri);
        Console.WriteLine($"[böngésző] {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
