/*
 * Covers the login page's ways in: registering an account and resending its confirmation, adding
 * the phone with e-mail and password, and pairing through a computer's QR code. It also covers
 * fingerprint sign-in on a registered phone, with the offer to add the phone again once it is
 * removed, and the forgotten-password link, which opens through the launcher.
 */
using Bunit;
using TalbeZa.Shared.Models;

namespace TalbeZa.Tests;

public class LoginTests(ApiFixture api) : AppTest(api)
{
    [Fact]
    public void RegisterNewAccountThenResendConfirmation()
    {
        var email = NewEmail();
        var app = Open("login");
        Click(app, "Új fiók létrehozása");
        Fill(app, "#app-reg-email", email);
        Fill(app, "#app-reg-password", Password);
        Fill(app, "#app-reg-again", Password);
        app.Find("form").Submit();
        // Without a name, the error shows at once and no account reaches the store.
        Assert.Contains("Add meg a teljes neved.", app.Markup);
        Assert.Null(Api.Store.FindAccount(email));

        // The double space between the names is typed on purpose, and the stored full name has it
        // collapsed to one.
        Fill(app, "#app-name", "Kovács  Anna");
        app.Find("form").Submit();
        Until(app, () => Assert.Contains("Erősítsd meg az e-mail címed", app.Markup));
        var account = Api.Store.FindAccount(email)!;
        Assert.Equal("Kovács Anna", account.FullName);
        Assert.False(account.EmailConfirmed);
        // After registering, the phone counts as registered, but nobody is signed in until the
        // e-mail is confirmed.
        Assert.True(Auth.IsRegistered);
        Assert.False(Session.IsSignedIn);

        Click(app, "Levél újraküldése");
        Until(app, () => Assert.Contains("Elküldtük.", app.Markup));
        // Two mails to the address: the one sent on registering and the resent one.
        Assert.Equal(2, Api.Store.Outbox.Count(m => m.To == email));
    }

    [Fact]
    public void AddThisPhoneWithEmailAndPasswordOnceConfirmed()
    {
        var email = NewEmail();
        var account = Api.Store.CreateAccount("Nagy Éva", email, Password);
        var app = Open("login");
        Click(app, "Belépés e-maillel");
        Fill(app, "#app-email", email);
        Fill(app, "#app-password", Password);
        app.Find("form").Submit();
        // An unconfirmed account gets a notice naming its address and no session. Marking it
        // confirmed in the store and submitting the same form again signs in and lands on the root
        // address.
        Until(app, () => Assert.Contains($"Megerősítő levelet küldtünk a(z) <strong>{email}</strong>", app.Markup));
        Assert.False(Session.IsSignedIn);

        account.EmailConfirmed = true;
        app.Find("form").Submit();
        Until(app, () => Assert.Equal("http://localhost/", Navigation.Uri));
        Assert.True(Session.IsSignedIn);
        // Exactly one phone is then attached to the account.
        Assert.Single(Api.Store.PhonesOf(account));
    }

    [Fact]
    public async Task PairThisPhoneByTheComputersQrCode()
    {
        var email = NewEmail();
        var account = Api.Store.CreateAccount("Kiss Béla", email, Password);
        account.EmailConfirmed = true;
        var app = Open("login");

        // A computer's sign-in QR code is the wrong kind here and is refused with its own message.
        ScanSees((await Api.PostAsync<DesktopLogin>("api/desktop/qr-login", new { })).QrText!);
        Click(app, "Párosítás QR-kóddal");
        Until(app, () => Assert.Contains("Ez belépő kód.", app.Markup));

        var pairing = await Api.PostAsync<PairingStart>("api/desktop/pairing", new { Email = email, Password });
        ScanSees(pairing.QrText);
        Click(app, "Párosítás QR-kóddal");
        Until(app, () => Assert.True(Session.IsSignedIn));
        Assert.Equal(PairingState.Completed, Api.Store.Pairings.Single(p => p.Id == pairing.Id).State);
        // The paired phone is stored under this machine's name.
        Assert.Equal(Environment.MachineName, Api.Store.PhonesOf(account).Single().Name);
    }

    [Fact]
    public async Task RegisteredPhoneSignsInByFingerprintAndOffersReAddWhenRemoved()
    {
        var email = await SignUpAsync("Fekete Zsolt");
        // Signing out keeps the device registered, so opening login signs in again by fingerprint
        // without a click.
        Session.SignOut();
        var app = Open("login");
        Until(app, () => Assert.True(Session.IsSignedIn));
        Until(app, () => Assert.Contains("Fekete Zsolt", app.Markup));

        var account = Api.Store.FindAccount(email)!;
        Api.Store.RemoveDevice(Api.Store.PhonesOf(account).Single());
        // The next request carries the ended session's token: 401 signs out and back to login.
        Navigation.NavigateTo("profil");
        // The page ends up back on login, which offers to add the phone again.
        Until(app, () => Assert.Contains("Telefon újra hozzáadása", app.Markup));
        Assert.False(Session.IsSignedIn);

        Click(app, "Telefon újra hozzáadása");
        Until(app, () => Assert.Contains("Új fiók létrehozása", app.Markup));
        // Re-adding clears the device registration and brings back the choice to create an
        // account.
        Assert.False(Auth.IsRegistered);
    }

    [Fact]
    public void ForgottenPasswordOpensTheWebPage()
    {
        var app = Open("login");
        Click(app, "Belépés e-maillel");
        Click(app, "Elfelejtett jelszó?");
        // The forgotten-password page is not shown in the app. The launcher records exactly one
        // address: the page under the API's address.
        Until(app, () => Assert.Equal(new Uri(Api.Address, "elfelejtett-jelszo"), Assert.Single(Launcher.Opened)));
    }
}
