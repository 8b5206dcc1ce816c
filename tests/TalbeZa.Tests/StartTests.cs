/*
 * Checks start-up routing and service wiring. Signed out, the root redirects to login with an
 * empty ReturnUrl. Signed in, it stays on the root and shows the user's name, and unknown routes
 * render the not-found text. Reflection confirms that every injected property of the listed pages
 * resolves from Maui.Services.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Authorization;
using TalbeZa.Components.Pages;
using TalbeZa.Services;
using TalbeZa.Shared.Pages;
using TalbeZa.Shared.Pages.Companies;
using TalbeZa.Shared.Services;

namespace TalbeZa.Tests;

public class StartTests(ApiFixture api) : AppTest(api)
{
    [Fact]
    public void SignedOutTheAppOpensOnLogin()
    {
        var app = Open("");
        app.WaitForAssertion(() => Assert.Equal("http://localhost/login?ReturnUrl=", Navigation.Uri));
        app.WaitForAssertion(() => Assert.Contains("Új fiók létrehozása", app.Markup));
    }

    [Fact]
    public async Task SignedInTheAppOpensOnHome()
    {
        await SignUpAsync("Szabó Péter");
        var app = Open("");
        app.WaitForAssertion(() => Assert.Contains("Szabó Péter", app.Markup));
        Assert.Equal("http://localhost/", Navigation.Uri);
    }

    [Fact]
    public void EveryPageGetsItsServicesFromTheApp()
    {
        // A page missing from this list has its injected services left unchecked.
        var pages = new[] { typeof(Login), typeof(Approvals), typeof(Home), typeof(Profile), typeof(ProfilePersonal),
            typeof(ProfilePassword), typeof(ProfileSecurity), typeof(OfficeCompanies), typeof(CompanyPage) };
        // Non-public properties are included because injected properties need not be public.
        // Distinct resolves each service type only once.
        var injected = pages.SelectMany(p => p.GetProperties(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            .Where(p => p.IsDefined(typeof(Microsoft.AspNetCore.Components.InjectAttribute), false))
            .Select(p => p.PropertyType).Distinct();
        // A scope is created so that scoped services can be resolved as well.
        using var scope = Maui.Services.CreateScope();
        foreach (var type in injected)
            Assert.NotNull(scope.ServiceProvider.GetService(type));
        // The authentication state must come from the app's own provider, not a default one.
        Assert.IsType<AppAuthenticationStateProvider>(scope.ServiceProvider.GetService(typeof(AuthenticationStateProvider)));
    }

    [Fact]
    public void UnknownAddressShowsNotFound()
    {
        var app = Open("nincs-ilyen-oldal");
        app.WaitForAssertion(() => Assert.Contains("Ez az oldal nem található", app.Markup));
    }
}
