using Microsoft.AspNetCore.Components.Authorization;
using TalbeZa.Services;
using TalbeZa.Shared.Services;

namespace TalbeZa;

public static class MauiProgram
{
    /// <summary>
    /// The API's address when TALBEZA_API_URL is not set (an AndroidEnvironment file can set it on
    /// the phone): the API stand-in on this machine.
    /// </summary>
    public const string DefaultApiUrl = "http://localhost:5080/";

    /// <summary>
    /// A host that is not Android (the phone stand-in, tests) passes platform to register its own
    /// device services; they are added last, so they win.
    /// </summary>
    public static MauiApp CreateMauiApp(Action<IServiceCollection>? platform = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        var services = builder.Services;
        services.AddMauiBlazorWebView();
        services.AddAuthorizationCore();

        // Relative request paths need the base address to end with a slash.
        var apiUrl = (Environment.GetEnvironmentVariable("TALBEZA_API_URL") ?? DefaultApiUrl).TrimEnd('/') + "/";
        services.AddSingleton<AppSession>();
        services.AddSingleton(sp => new HttpClient(
            new AuthHeaderHandler(sp.GetRequiredService<AppSession>()) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = new Uri(apiUrl),
        });
        services.AddSingleton<AuthApi>();
        services.AddSingleton<DeviceAuthClient>();
        services.AddSingleton<AuthenticationStateProvider, AppAuthenticationStateProvider>();
        services.AddSingleton<IAccountService, ApiAccountService>();
        services.AddSingleton<ICompanyService, ApiCompanyService>();
        services.AddSingleton(sp =>
        {
            // Whatever ends the session (the sign-out button, a 401, its expiry, a forgotten phone),
            // the company list goes with it, so the next account's switcher loads its own.
            var context = new CompanyContext(sp.GetRequiredService<ICompanyService>());
            var session = sp.GetRequiredService<AppSession>();
            session.Changed += () => { if (!session.IsSignedIn) context.Reset(); };
            return context;
        });
        // A phone adds phones on the computer, not here.
        services.AddSingleton<IPhonePairing, UnsupportedPhonePairing>();
        services.AddSingleton(new AppRouteOptions(typeof(MauiProgram).Assembly));
        services.AddScoped<IAccountActions, AppAccountActions>();

#if ANDROID
        services.AddSingleton<IDeviceKey, AndroidDeviceKey>();
        services.AddSingleton<IQrScanner, AndroidQrScanner>();
#else
        services.AddSingleton<IDeviceKey, UnsupportedDeviceKey>();
        services.AddSingleton<IQrScanner, UnsupportedQrScanner>();
#endif
        platform?.Invoke(services);

        return builder.Build();
    }
}
