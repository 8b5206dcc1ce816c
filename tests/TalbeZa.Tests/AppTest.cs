using System.Net.Http.Json;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Hosting;
using TalbeZa.Api;
using TalbeZa.Phone;
using TalbeZa.Services;
using TalbeZa.Shared;
using TalbeZa.Shared.Services;

namespace TalbeZa.Tests;

/// <summary>The API stand-in, started once on a free loopback port for the tests that need it.</summary>
public sealed class ApiFixture : IAsyncLifetime
{
    public const string AccountantEmail = "konyvelo@teszt-iroda.hu";

    public WebApplication App { get; private set; } = default!;
    public Store Store => App.Services.GetRequiredService<Store>();
    public Uri Address { get; private set; } = default!;
    /// <summary>A computer's browser, for the api/desktop endpoints.</summary>
    public HttpClient Desktop { get; private set; } = default!;

    public async Task InitializeAsync()
    {
        App = ApiServer.Build(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Offices:0:Name=Teszt Iroda", $"--Offices:0:Accountants:0={AccountantEmail}"]);
        await App.StartAsync();
        Address = new Uri(App.Urls.First().TrimEnd('/') + "/");
        Desktop = new HttpClient { BaseAddress = Address };
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public async Task<T> PostAsync<T>(string path, object body)
    {
        var response = await Desktop.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>Opens the last confirmation link mailed to the address.</summary>
    public async Task ConfirmAsync(string email) =>
        (await Desktop.GetAsync(Store.Outbox.Last(m => m.To == email).Link)).EnsureSuccessStatusCode();
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<ApiFixture>;

/// <summary>
/// A new phone for each test: the phone stand-in's platform and device services in a new folder,
/// the app built by MauiProgram against the API stand-in, pages rendered by bunit over its services.
/// </summary>
[Collection("app")]
public abstract class AppTest : BunitContext
{
    protected const string Password = "Jelszo123";

    protected ApiFixture Api { get; }
    protected PhoneSettings Phone { get; }
    protected ConsoleLauncher Launcher { get; } = new();
    protected MauiApp Maui { get; }
    protected NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();
    protected DeviceAuthClient Auth => Get<DeviceAuthClient>();
    protected AppSession Session => Get<AppSession>();

    protected AppTest(ApiFixture api)
    {
        Api = api;
        var folder = Directory.CreateTempSubdirectory("talbeza-phone-").FullName;
        Phone = new PhoneSettings(folder, Path.Combine(folder, "qr.txt"));
        PhonePlatform.Install(Phone, Launcher);
        Environment.SetEnvironmentVariable("TALBEZA_API_URL", api.Address.ToString());
        Maui = MauiProgram.CreateMauiApp(services => PhoneDevice.Add(services, Phone));
        Services.AddFallbackServiceProvider(Maui.Services);
        Services.AddSingleton<NavigationManager>(_ => new WebViewNavigation(() => Renderer.Dispatcher));
        // Scoped, so that it takes the page's NavigationManager (bunit's) as in a web view.
        Services.AddScoped<IAccountActions>(sp => new AppAccountActions(Get<AppSession>(), Get<AuthApi>(),
            sp.GetRequiredService<NavigationManager>(), Get<CompanyContext>()));
        // bunit puts placeholders in front of these; the app's own take their place.
        Services.AddSingleton(_ => Get<AuthenticationStateProvider>());
        Services.AddSingleton(_ => Get<IAuthorizationService>());
        Services.AddSingleton(_ => Get<IAuthorizationPolicyProvider>());
    }

    protected T Get<T>() where T : notnull => Maui.Services.GetRequiredService<T>();

    /// <summary>The app at an address, as the web view shows it.</summary>
    protected IRenderedComponent<Routes> Open(string path)
    {
        ((WebViewNavigation)Navigation).StartAt(path);
        return Render<Routes>();
    }

    protected static string NewEmail() => $"u{Guid.NewGuid():N}@example.hu";

    /// <summary>This phone registers a new account, its e-mail is confirmed, and it signs in by fingerprint.</summary>
    protected async Task<string> SignUpAsync(string name = "Kovács Anna", string? email = null)
    {
        email ??= NewEmail();
        await Auth.RegisterAsync(name, email, Password);
        await Api.ConfirmAsync(email);
        await Auth.LoginAsync();
        // The sign-in's notice to the authentication state goes through the main thread: let it land first.
        await MainThread.InvokeOnMainThreadAsync(() => { });
        return email;
    }

    protected void ScanSees(string text) => File.WriteAllText(Phone.QrFile, text);

    protected static void Until(IRenderedComponent<Routes> app, Action assertion) =>
        app.WaitForAssertion(assertion, TimeSpan.FromSeconds(10));

    protected static void Click(IRenderedComponent<Routes> app, string text) =>
        app.FindAll("button, a").First(b => b.TextContent.Contains(text)).Click();

    /// <summary>
    /// Does a step that may be repeated until its effect shows: a render that lands between finding
    /// an element and acting on it leaves the element's handler behind, and the step is lost.
    /// </summary>
    protected static void Retry(Action step, Action effect)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { effect(); return; }
            catch (Exception) when (DateTime.UtcNow < until) { }
            try { step(); }
            catch (Exception) when (DateTime.UtcNow < until) { }
            Thread.Sleep(20);
        }
    }

    /// <summary>Types into a field (oninput, or onchange with change) until the page shows the value.</summary>
    protected static void Fill(IRenderedComponent<Routes> app, string selector, string value, string? shown = null, bool change = false) =>
        Retry(() =>
        {
            if (change) app.Find(selector).Change(value);
            else app.Find(selector).Input(value);
        }, () => Assert.Equal(shown ?? value, app.Find(selector).GetAttribute("value")));
}

/// <summary>
/// Navigation as in a web view: the page reports the new address back a moment later, so a page
/// that navigates does not re-enter the router while it is still rendering.
/// </summary>
public sealed class WebViewNavigation : NavigationManager
{
    private readonly Func<Microsoft.AspNetCore.Components.Dispatcher> dispatcher;

    public WebViewNavigation(Func<Microsoft.AspNetCore.Components.Dispatcher> dispatcher)
    {
        this.dispatcher = dispatcher;
        Initialize("http://localhost/", "http://localhost/");
    }

    public void StartAt(string path) => Uri = ToAbsoluteUri(path).ToString();

    protected override void NavigateToCore(string uri, NavigationOptions options)
    {
        var absolute = ToAbsoluteUri(uri).ToString();
        _ = Task.Run(() => dispatcher().InvokeAsync(() =>
        {
            Uri = absolute;
            NotifyLocationChanged(isInterceptedLink: false);
        }));
    }
}

/// <summary>What the API stand-in answers a computer that starts a QR or password sign-in.</summary>
public record DesktopLogin(Guid Id, string Code, string? QrText);
