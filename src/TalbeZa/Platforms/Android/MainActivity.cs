using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.Activity;

namespace TalbeZa;

[Activity(Theme = "@style/TalbeZaTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode |
                           ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        OnBackPressedDispatcher.AddCallback(this, new BackCallback());
    }

    /// <summary>
    /// The Back key reaches the activity before the web view, which would otherwise step back in its own
    /// history: both its down and up events are taken, and MainPage decides once, on the up event.
    /// </summary>
    public override bool DispatchKeyEvent(KeyEvent? e)
    {
        if (e?.KeyCode != Keycode.Back)
            return base.DispatchKeyEvent(e);
        if (e.Action == KeyEventActions.Up)
            HandleBack();
        return true;
    }

    /// <summary>Steps back in the web view's history (MainPage decides how).</summary>
    private static void HandleBack()
    {
        if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page is MainPage page)
            _ = page.HandleBackAsync();
    }

    /// <summary>The back gesture of newer Androids, which sends no key event.</summary>
    private sealed class BackCallback() : OnBackPressedCallback(true)
    {
        public override void HandleOnBackPressed() => HandleBack();
    }
}
