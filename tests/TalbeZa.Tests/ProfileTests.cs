/*
 * Drives the profile pages through the rendered app against the shared API fixture. Each test
 * first signs up a fresh account with SignUpAsync, opens a profile route, waits with Until, acts
 * through form fields and buttons, then checks both the markup and the server store or client
 * session. The helpers SignUpAsync, Open, Until, Fill, Click and Retry come from the AppTest base.
 */
using Bunit;
using TalbeZa.Api;
using TalbeZa.Shared.Models;

namespace TalbeZa.Tests;

public class ProfileTests(ApiFixture api) : AppTest(api)
{
    [Fact]
    public async Task ProfileShowsTheAppVersionAndSignsOut()
    {
        await SignUpAsync("Varga Lili");
        var app = Open("profil");
        // Until repeats the check until it passes, so the later assertions see the loaded page
        // rather than its first render.
        Until(app, () => Assert.Contains("Kijelentkezés", app.Markup));
        // Compared as an exact substring, so any change to the version text or its separator fails
        // this test.
        Assert.Contains("TalbeZa app · 1.0.0", app.Markup);
        Assert.Contains("Varga Lili", app.Find(".prof-me").TextContent);

        // Without its key the phone is not asked for the finger at once on the login page.
        File.Delete(Phone.KeyFile);
        Click(app, "Kijelentkezés");
        Until(app, () => Assert.Contains("Új fiók létrehozása", app.Markup));
        // StartsWith, because the login address can carry a query such as ReturnUrl.
        Assert.StartsWith("http://localhost/login", Navigation.Uri);
        // The session is checked as well, because reaching the login route alone would not prove
        // the client dropped the sign-in.
        Assert.False(Session.IsSignedIn);
    }

    [Fact]
    public async Task PersonalDataSavesTheNameAndNeedsThePasswordForAnEmailChange()
    {
        var email = await SignUpAsync("Régi Név");
        var app = Open("profil/szemelyes");
        Until(app, () => Assert.NotEmpty(app.FindAll("#prof-name")));
        Fill(app, "#prof-email", NewEmail());
        // The email form's own submit button is reached through its closest form, because the page
        // holds more than one form.
        var submit = app.Find("#prof-email").Closest("form")!.QuerySelector("button[type=submit]")!;
        // A new address without the password keeps the email submit disabled.
        Assert.True(submit.HasAttribute("disabled"));
        Fill(app, "#prof-email-pw", Password);
        // Queried again instead of reusing submit, because bUnit can replace elements when the
        // component re-renders.
        Assert.False(app.Find("#prof-email").Closest("form")!.QuerySelector("button[type=submit]")!.HasAttribute("disabled"));
        // The double space must be collapsed on save, because both the store and the session are
        // expected to hold a single space.
        Fill(app, "#prof-name", "Új  Név");
        // Only the name form is submitted, so the email change filled in above is never sent and
        // FindAccount(email) still finds the account.
        app.Find("#prof-name").Closest("form")!.Submit();
        Until(app, () => Assert.Contains("A neved módosult.", app.Markup));
        Assert.Equal("Új Név", Api.Store.FindAccount(email)!.FullName);
        Assert.Equal("Új Név", Session.FullName);
    }

    [Fact]
    public async Task PasswordChangeChecksTheRepeat()
    {
        var email = await SignUpAsync();
        var app = Open("profil/jelszo");
        Until(app, () => Assert.NotEmpty(app.FindAll("#pw-current")));
        Fill(app, "#pw-current", Password);
        Fill(app, "#pw-new", "UjJelszo456");
        Fill(app, "#pw-again", "UjJelszo457");
        app.Find("#pw-new").Closest("form")!.Submit();
        // Checked right after submit without Until, so the mismatch message must appear in the
        // same render.
        Assert.Contains("A két új jelszó nem egyezik.", app.Markup);

        Fill(app, "#pw-again", "UjJelszo456");
        app.Find("#pw-new").Closest("form")!.Submit();
        Until(app, () => Assert.Contains("A jelszavad megváltozott.", app.Markup));
        // Reads the stored account again to prove the server accepted the new password.
        Assert.True(Store.CheckPassword(Api.Store.FindAccount(email)!, "UjJelszo456"));
    }

    [Fact]
    public async Task SecurityCreatesRecoveryCodesAndRemovesAnotherPhone()
    {
        var email = await SignUpAsync();
        var account = Api.Store.FindAccount(email)!;
        // A second device is added straight through the store, and the returned object is kept so
        // its Removed flag can be checked later.
        var other = Api.Store.AddDevice(account, new DeviceKeyProof("Másik telefon", "", Guid.Empty, ""));
        var app = Open("profil/ketlepcsos");
        // Two rows are expected: the signed-up phone and the one just added.
        Until(app, () => Assert.Equal(2, app.FindAll(".prof-group .od-row").Count));
        // This phone itself has no remove button in the app.
        Assert.Single(app.FindAll("button.od-icon-btn.danger"));

        // The remove button is found by an aria-label that embeds the device name.
        app.Find("button[aria-label='Másik telefon eltávolítása']").Click();
        // Removal needs confirmation in a dialog, whose danger button is pressed here.
        app.Find(".od-dialog button.fs-danger").Click();
        Until(app, () => Assert.Contains("A(z) Másik telefon eltávolítva.", app.Markup));
        Assert.True(other.Removed);

        // Retry repeats the click until #pwd-input can be found.
        Retry(() => Click(app, "Kódok létrehozása"), () => app.Find("#pwd-input"));
        Fill(app, "#pwd-input", Password);
        app.Find("#pwd-input").Closest("form")!.Submit();
        Until(app, () => Assert.Equal(10, app.FindAll(".codes-grid span").Count));
        // The codes shown must equal the account's stored codes, in the same order.
        Assert.Equal(app.FindAll(".codes-grid span").Select(s => s.TextContent), account.RecoveryCodes);
    }
}
