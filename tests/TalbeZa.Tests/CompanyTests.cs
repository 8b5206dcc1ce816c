using Bunit;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Tests;

public class CompanyTests(ApiFixture api) : AppTest(api)
{
    [Fact]
    public async Task CreateACompanyAndSaveItsBasics()
    {
        var email = await SignUpAsync();
        var app = Open("vallalkozas");
        Until(app, () => Assert.Contains("Vedd fel az elsőt", app.Markup));
        Click(app, "Új vállalkozás");
        Fill(app, "#new-co-name", "Teszt Kft.");
        Fill(app, "#new-co-tax", "1234");
        // Asserted without Until: the length message for the four-digit tax number is already in
        // the markup when Submit returns.
        app.Find("#new-co-name").Closest("form")!.Submit();
        Assert.Contains("Az adószám 11 számjegyből áll (most 4).", app.Markup);

        // The eleven digits are typed as one run but shown with dashes, so the expected value
        // differs from the typed one. The store keeps the dashed form.
        Fill(app, "#new-co-tax", "12345678242", "12345678-2-42");
        app.Find("#new-co-name").Closest("form")!.Submit();
        Until(app, () => Assert.Contains("Hiányzó adatok", app.Markup));
        // The new company is found as the one whose members include the signed-up account.
        // Creating it also made it the app's current company.
        var company = Api.Store.Companies.Single(c => c.Members.ContainsKey(Api.Store.FindAccount(email)!.Id));
        Assert.Equal("12345678-2-42", company.Basics.TaxNumber);
        Assert.Equal(company.Id, Get<CompanyContext>().Current!.Id);
        // The info alert lists what is still missing, and saving the statistical number must drop
        // that item from it.
        Assert.Contains("statisztikai számjel", app.Find(".od-alert.info").TextContent);

        // This field updates on change rather than on input, hence change: true.
        Fill(app, "#co-stat", "12345678-6920-113-01", change: true);
        app.Find("#co-stat").Closest("form")!.Submit();
        Until(app, () => Assert.DoesNotContain("statisztikai számjel", app.Find(".od-alert.info").TextContent));
        Assert.Equal("12345678-6920-113-01", company.Basics.StatisticalNumber);
        Assert.Contains("Mentve.", app.Markup);
    }

    [Fact]
    public async Task AddressTabAddsTheHeadquartersFromItsHint()
    {
        await SignUpAsync();
        var id = await Get<ICompanyService>().CreateAsync(new NewCompanyInput("Cím Bt.", "11112222-3-44", false));
        var app = Open($"vallalkozas/{id}");
        Until(app, () => Assert.Contains("székhely", app.Find(".od-alert.info").TextContent));
        // The hint's link is followed by navigating to its href, found as the anchor ending in
        // /cimek.
        Navigation.NavigateTo(app.Find(".od-alert.info a[href$='/cimek']").GetAttribute("href")!);
        Until(app, () => Assert.Contains("Még nincs cím rögzítve.", app.Markup));

        Click(app, "Új cím");
        Fill(app, "#addr-zip", "1051", change: true);
        Fill(app, "#addr-city", "Budapest", change: true);
        app.Find("#addr-city").Closest("form")!.Submit();
        Until(app, () => Assert.Contains("1051 Budapest", app.Markup));
        Assert.DoesNotContain("székhely", app.Find(".od-alert.info").TextContent);
        // Only zip and city were filled, and the single stored address has the headquarters type.
        Assert.Equal(AddressType.Headquarters, Api.Store.Companies.Single(c => c.Id == id).Addresses.Single().Type);
    }

    [Fact]
    public async Task AccessIsGrantedToAnAddressSentAsSoonAsItIsTyped()
    {
        await SignUpAsync();
        var id = await Get<ICompanyService>().CreateAsync(new NewCompanyInput("Hozzá Kft.", "55556666-1-11", false));
        // The other account is created straight in the store, so it has no phone and needs no
        // sign-in.
        var other = Api.Store.CreateAccount("Szabó Pál", NewEmail(), Password);
        var app = Open($"vallalkozas/{id}/hozzaferes");
        Until(app, () => app.Find("#grant-email"));

        Fill(app, "#grant-email", other.Email);
        var form = app.Find("#grant-email").Closest("form")!;
        // The submit button is enabled as soon as the address is typed, before any submit.
        Assert.False(form.QuerySelector("button[type=submit]")!.HasAttribute("disabled"));
        form.Submit();
        Until(app, () => Assert.Contains($"Hozzáférés megadva: {other.Email}", app.Markup));
        // Access granted from this form is stored as Viewer.
        Assert.Equal(CompanyPermission.Viewer, Api.Store.Companies.Single(c => c.Id == id).Members[other.Id]);
    }

    [Fact]
    public async Task ACompanyOpenedByItsAddressBecomesTheCurrentOne()
    {
        var email = await SignUpAsync();
        var companies = Get<ICompanyService>();
        await companies.CreateAsync(new NewCompanyInput("Gamma Kft.", "22223333-1-11", false));
        var delta = await companies.CreateAsync(new NewCompanyInput("Delta Bt.", "88889999-2-22", false));
        // Creating companies leaves the first one current, so it is opening the second by its
        // address that must switch it.
        Assert.Equal("Gamma Kft.", (await companies.GetCurrentAsync())!.Name);

        var app = Open($"vallalkozas/{delta}");
        Until(app, () => Assert.Contains("<h1 class=\"od-title\">Delta Bt.", app.Markup));
        Assert.Equal("Delta Bt.", app.Find(".co-switch-text strong").TextContent);
        // The switch is saved to the account on the server as well as shown in the switcher.
        Assert.Equal(delta, Api.Store.FindAccount(email)!.CurrentCompanyId);
    }

    [Fact]
    public async Task ACompanyThatIsNotVisibleIsNotFoundWithoutAnError()
    {
        await SignUpAsync();
        // A fresh Guid matches no company: the page shows not-found with no alert box at all.
        var app = Open($"vallalkozas/{Guid.NewGuid()}");
        Until(app, () => Assert.Contains("A vállalkozás nem található", app.Markup));
        Assert.Empty(app.FindAll(".od-alert"));
    }

    [Fact]
    public async Task OfficeListsItsCompaniesAndFindsThemByTaxNumber()
    {
        // Signing up with the accountant address configured in the fixture makes this account a
        // member of the office named there.
        await SignUpAsync("Könyvelő Kata", ApiFixture.AccountantEmail);
        var companies = Get<ICompanyService>();
        await companies.CreateAsync(new NewCompanyInput("Alfa Kft.", "44445555-1-11", false));
        await companies.CreateAsync(new NewCompanyInput("Béta Bt.", "66667777-2-22", false));
        var app = Open("iroda/vallalkozasok");
        Until(app, () => Assert.Equal(2, app.FindAll("tbody tr").Count));
        Assert.Contains("Teszt Iroda", app.Find("tbody").TextContent);

        // Typed with a space, "6666 7777" still matches exactly one row, whose tax number is
        // 66667777-2-22.
        Fill(app, ".od-search input", "6666 7777");
        var row = Assert.Single(app.FindAll("tbody tr"));
        Assert.Contains("Béta Bt.", row.TextContent);
        row.Click();
        Until(app, () => Assert.Contains("<h1 class=\"od-title\">Béta Bt.", app.Markup));
        // Clicking the row opens the company page, and the address ends with that company's id.
        Assert.EndsWith($"vallalkozas/{Api.Store.Companies.Single(c => c.Basics.Name == "Béta Bt.").Id}", Navigation.Uri);
    }

    [Fact]
    public async Task OfficePagesAreClosedToClients()
    {
        await SignUpAsync();
        var app = Open("iroda");
        // A client account gets the no-access notice and no table.
        Until(app, () => Assert.Contains("Ehhez az oldalhoz nincs hozzáférésed.", app.Markup));
        Assert.Empty(app.FindAll("table"));
    }
}
