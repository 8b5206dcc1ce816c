// Stand-in for the phone (Android and MAUI): starts the app through its own MauiProgram, App and
// MainPage, and shows MainPage's BlazorWebView in a browser. Start (after stubs/Api):
//   dotnet run -c Release --project stubs/Phone      then open http://localhost:5090/ in Chromium.
// Settings: --Phone:Data (preferences and key, default ./phone-data), --Phone:Qr (the camera's
// QR text, default ./qr.txt), --urls; TALBEZA_API_URL points the app at the API.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.FileProviders;
using TalbeZa;
using TalbeZa.Phone;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls("http://localhost:5090");
var settings = new PhoneSettings(
    Path.GetFullPath(builder.Configuration["Phone:Data"] ?? "phone-data"),
    Path.GetFullPath(builder.Configuration["Phone:Qr"] ?? "qr.txt"));

// 1. The platform, 2. the app with the device stand-ins, 3. its window, as Android starts them.
PhonePlatform.Install(settings, new ConsoleLauncher());
var mauiApp = MauiProgram.CreateMauiApp(services => PhoneDevice.Add(services, settings));
var application = mauiApp.Services.GetRequiredService<IApplication>();
var window = (Window)await MainThread.InvokeOnMainThreadAsync(() => application.CreateWindow(null));
var webView = ((ContentPage)window.Page!).Content as BlazorWebView
    ?? throw new InvalidOperationException("MainPage has no BlazorWebView.");

var app = builder.Build();
BrowserWebView? browser = null;
app.UseWebSockets();
app.Map("/_phone", async (HttpContext http) =>
{
    if (http.WebSockets.IsWebSocketRequest)
        await browser!.ConnectAsync(await http.WebSockets.AcceptWebSocketAsync());
    else
        http.Response.StatusCode = 400;
});
app.MapGet("/{**path}", (HttpContext http) => browser!.ServeAsync(http));
await app.StartAsync();
var address = app.Urls.First().TrimEnd('/') + "/";

// 4. The browser: the host page's folder, served through the WebViewManager.
var hostPage = webView.HostPage ?? "wwwroot/index.html";
var root = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? "");
browser = new BrowserWebView(mauiApp.Services, new Uri(address), new PhysicalFileProvider(root), Path.GetFileName(hostPage));
browser.Resumed += () => window.Dispatcher.Dispatch(() => ((IWindow)window).Resumed());
foreach (var component in webView.RootComponents)
{
    await browser.Dispatcher.InvokeAsync(() => browser.AddRootComponentAsync(component.ComponentType!, component.Selector!,
        ParameterView.FromDictionary(component.Parameters ?? new Dictionary<string, object?>())));
}

Console.WriteLine($"A telefon: {address} (API: {Environment.GetEnvironmentVariable("TALBEZA_API_URL") ?? MauiProgram.DefaultApiUrl})");
await app.WaitForShutdownAsync();
