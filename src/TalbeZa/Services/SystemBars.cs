using Microsoft.Maui.ApplicationModel;
using MauiPlatform = Microsoft.Maui.ApplicationModel.Platform;
#if ANDROID
using AndroidWindowCompat = AndroidX.Core.View.WindowCompat;
#endif

namespace TalbeZa.Services;

/// <summary>
/// Az állapotsáv színének és az ikonok tónusának menet közbeni (újra)beállítása.
///
/// A lap alapértékeit a natív fájl (Resources/values/colors.xml - statusBarColor, az ikonok
/// tónusát pedig Platforms/Android/Styles.xml: windowLightStatusBar) adja, és a rendszer ezek
/// alapján festi meg a háttéret az indító fázisokban is: csak azzá tudunk változtatni, normál
/// életciklus-eseményekhez kötve (bejelentkezés, kijelentkezés) - erre szolgál ez az osztály,
/// változatlan természetet fenntartva.
/// </summary>
public static class SystemBars
{
    /// <summary>Az indító háttérszíne (a felület elindulása előtti felirat is erre van igazítva).</summary>
    public const string WelcomeColor = "#020725";

    /// <summary>Az alkalmazás háttérszíne.</summary>
    public const string AppColor = "#FFFFFF";

    public static void UseWelcome() => Apply(Color.FromArgb(WelcomeColor), lightIcons: true);

    public static void UseApp() => Apply(Color.FromArgb(AppColor), lightIcons: false);

    /// <summary>
    /// Always runs on the main thread, since both the MAUI page and the Android window may only be
    /// touched there.
    /// </summary>
    private static void Apply(Color background, bool lightIcons)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A bejelentkezés utáni átmenet alatt az indítóképernyő meg sem jelenik: a weboldal
            // háttere tölti az állapotsáv mögötti sávot (a natív állapotsáv-szín pedig
            // alaphelyzetben a naptól függően dönt - külön lenne festeni).
            var rootPage = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            if (rootPage is not null)
                rootPage.BackgroundColor = background;

#if ANDROID
            var window = MauiPlatform.CurrentActivity?.Window;
            if (window is null) return;

            var controller = AndroidWindowCompat.GetInsetsController(window, window.DecorView);
            if (controller is null) return;

            // Light appearance means dark icons, so it is the inverse of lightIcons; the
            // navigation bar follows the status bar.
            controller.AppearanceLightStatusBars = !lightIcons;
            controller.AppearanceLightNavigationBars = !lightIcons;
#endif
        });
    }
}
