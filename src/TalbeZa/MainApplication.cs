/*
 * Android application class whose only custom step hands building the MAUI app to
 * MauiProgram.CreateMauiApp.
 */
using Android.App;

namespace TalbeZa;

[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
        : base(handle, ownership) { }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() =>
        MauiProgram.CreateMauiApp();
}
