#if ANDROID
using Android.Webkit;
#endif
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace TalbeZa;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }

#if ANDROID
    public async Task HandleBackAsync()
    {
        if (blazorWebView.Handler?.PlatformView is not Android.Webkit.WebView webView)
            return;

        // The script's result arrives JSON-encoded and the callback strips its quotes; trimming
        // slashes turns "/" into an empty string, which means home.
        var path = (await EvaluateAsync(webView, "location.pathname")).Trim('/');

        // At home or sign-in there is nothing to go back to, so the app goes to the background.
        if (path.Length == 0 || IsLogin(path))
        {
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity?.MoveTaskToBack(true);
            return;
        }

        var history = webView.CopyBackForwardList();
        // An index of 0 means the current page is the first history entry.
        var prevUrl = history.CurrentIndex > 0 ? history.GetItemAtIndex(history.CurrentIndex - 1)?.Url : null;

        if (prevUrl != null && Uri.TryCreate(prevUrl, UriKind.Absolute, out var prevUri) &&
            !IsLogin(prevUri.AbsolutePath.Trim('/')))
        {
            webView.GoBack();
        }
        else
        {
            // Replacing the current entry stops Back from returning to the page being left.
            await blazorWebView.TryDispatchAsync(services =>
                services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("",
                    forceLoad: false, replace: true));
        }
    }

    /// <summary>
    /// This is a prefix match, so "login/reset" also counts as sign-in.
    /// </summary>
    private static bool IsLogin(string path) =>
        path.StartsWith("login", StringComparison.OrdinalIgnoreCase);

    private static Task<string> EvaluateAsync(Android.Webkit.WebView webView, string script)
    {
        var completion = new TaskCompletionSource<string>();
        webView.EvaluateJavascript(script, new JsCallback(value => completion.TrySetResult(value)));
        return completion.Task;
    }

    private sealed class JsCallback(Action<string> onResult)
        : Java.Lang.Object, IValueCallback
    {
        public void OnReceiveValue(Java.Lang.Object? value) =>
            onResult(value?.ToString()?.Trim('"') ?? "");
    }
#endif
}
