using Android.App;
using Android.Content.PM;
using Android.OS;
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

    /// <summary>The back button steps back in the web view's history (MainPage decides how).</summary>
    private sealed class BackCallback() : OnBackPressedCallback(true)
    {
        public override void HandleOnBackPressed()
        {
            if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page is MainPage page)
                _ = page.HandleBackAsync();
        }
    }
}
