/*
 * Checks the home page after a fingerprint sign-in: the greeting and account prompts, and the
 * company switcher's search and selection. The last test checks that after a 401 for a removed
 * device, a newly signed-up account on the same phone sees none of the previous account's
 * companies.
 */
using Bunit;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Tests;

public class HomeTests(ApiFixture api) : AppTest(api)
{
    [Fact]
    public async Task HomeGreetsTheUserAndAsksForRecoveryCodes()
    {
        await SignUpAsync("Tóth Gábor");
        var app = Open("");
        // A new account is asked for recovery codes, and the other prompt checked below is not
        // shown.
        Until(app, () => Assert.Contains("Hozz létre helyreállító kódokat", app.Markup));
        Assert.Contains("<h1 class=\"od-title\">Tóth Gábor</h1>", app.Markup);
        Assert.DoesNotContain("Kapcsold be a kétlépcsős azonosítást", app.Markup);
    }

    [Fact]
    public async Task SwitcherSearchesAndSelectsTheCurrentCompany()
    {
        var email = await SignUpAsync();
        var companies = Get<ICompanyService>();
        var ids = new List<Guid>();
        for (var i = 1; i <= 6; i++)
            ids.Add(await companies.CreateAsync(new NewCompanyInput($"Cég {i}", $"{new string((char)('0' + i), 8)}-2-42", false)));
        var app = Open("");
        Until(app, () => Assert.Contains("Cég 1", app.Find(".co-switch-btn").TextContent));

        // A click that lands between renders is lost, so it is repeated until all six items show.
        Retry(() => app.Find(".co-switch-btn").Click(), () => Assert.Equal(6, app.FindAll(".co-switch-item").Count));
        Fill(app, ".co-switch-search input", "5555 5555");
        var item = Assert.Single(app.FindAll(".co-switch-item"));
        Assert.Contains("Cég 5", item.TextContent);
        item.Click();
        Until(app, () => Assert.Contains("Cég 5", app.Find(".co-switch-btn").TextContent));
        // Choosing an item changes both the app's current company and the one saved on the
        // account.
        Assert.Equal(ids[4], Get<CompanyContext>().Current!.Id);
        Assert.Equal(ids[4], Api.Store.FindAccount(email)!.CurrentCompanyId);
    }

    [Fact]
    public async Task AfterA401AnotherAccountsSwitcherListsOnlyItsOwnCompanies()
    {
        await SignUpAsync();
        await Get<ICompanyService>().CreateAsync(new NewCompanyInput("Alfa Kft.", "12345678-2-42", false));
        var app = Open("");
        Until(app, () => Assert.Contains("Alfa Kft.", app.Find(".co-switch-btn").TextContent));
        // The page's components are disposed before the device is removed.
        await DisposeComponentsAsync();

        // The phone is removed from the account elsewhere: the next request gets a 401.
        Api.Store.RemoveDevice(Api.Store.Devices.Single(d => d.Id == Session.DeviceId));
        // Any exception is accepted here; what the test needs is that the 401 signs the session
        // out.
        await Assert.ThrowsAnyAsync<Exception>(() => Get<IAccountService>().GetProfileAsync());
        Assert.False(Session.IsSignedIn);

        // The old device registration is dropped so that the next sign-up registers this phone
        // anew.
        Auth.ForgetDevice();
        await SignUpAsync("Nagy Béla");
        app = Open("");
        Until(app, () => Assert.Contains("Még nincs vállalkozásod", app.Find(".co-switch-btn").TextContent));
        // The empty list shows that the earlier account's companies were not kept.
        Assert.Empty(Get<CompanyContext>().Companies);
    }
}
