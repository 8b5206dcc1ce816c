using System.Net.Http.Json;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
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
        Navigation.NavigateTo(path);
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
        return email;
    }

    protected void ScanSees(string text) => File.WriteAllText(Phone.QrFile, text);

    protected static void Until(IRenderedComponent<Routes> app, Action assertion) =>
        app.WaitForAssertion(assertion, TimeSpan.FromSeconds(10));

    protected static void Click(IRenderedComponent<Routes> app, string text) =>
        app.FindAll("button, a").First(b => b.TextContent.Contains(text)).Click();
}

/// <summary>What the API stand-in answers a computer that starts a QR or password sign-in.</summary>
public record DesktopLogin(Guid Id, string Code, string? QrText);
