using System.Net;
using System.Security.Cryptography;
using TalbeZa.Services;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Tests;

/// <summary>The app's own AuthApi and ApiCompanyService against the API stand-in, signing with a key made here.</summary>
[Collection("app")]
public class ApiTests(ApiFixture api)
{
    private const string Password = "Jelszo123";

    private (AuthApi Auth, ApiCompanyService Companies, AppSession Session) Client()
    {
        var session = new AppSession();
        var http = new HttpClient(new AuthHeaderHandler(session) { InnerHandler = new HttpClientHandler() }) { BaseAddress = api.Address };
        return (new AuthApi(http), new ApiCompanyService(http), session);
    }

    private static string Sign(ECDsa key, string purpose, ChallengeResponse challenge, string subject) =>
        Convert.ToBase64String(key.SignData(AuthPayload.Build(purpose, challenge.ChallengeId, challenge.Nonce, subject),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    private static async Task<DeviceKeyProof> ProofAsync(AuthApi auth, ECDsa key, string subject)
    {
        var challenge = await auth.GetChallengeAsync();
        return new DeviceKeyProof("Teszt telefon", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            challenge.ChallengeId, Sign(key, AuthPurpose.AddDevice, challenge, subject));
    }

    /// <summary>A confirmed account with this key as its phone, signed in.</summary>
    private async Task<(AuthApi Auth, ApiCompanyService Companies, AppSession Session, string Email, ECDsa Key, Guid DeviceId)> SignedInAsync()
    {
        var (auth, companies, session) = Client();
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var email = $"api{Guid.NewGuid():N}@example.hu";
        var registered = await auth.RegisterAsync(new AppRegisterRequest("Teszt Elek", email, Password,
            await ProofAsync(auth, key, AccountRules.EmailKey(email))));
        Assert.True(registered.EmailConfirmationRequired);
        await api.ConfirmAsync(email);
        var challenge = await auth.GetChallengeAsync();
        session.SignIn(await auth.LoginAsync(new DeviceLoginRequest(registered.DeviceId, challenge.ChallengeId,
            Sign(key, AuthPurpose.Login, challenge, registered.DeviceId.ToString()))));
        return (auth, companies, session, email, key, registered.DeviceId);
    }

    private static async Task<HttpStatusCode> StatusOf(Func<Task> call) =>
        (await Assert.ThrowsAsync<ApiException>(call)).StatusCode;

    [Fact]
    public async Task DeviceSignInRefusesAReusedChallengeAndAForeignSignature()
    {
        var me = await SignedInAsync();
        var challenge = await me.Auth.GetChallengeAsync();
        var login = new DeviceLoginRequest(me.DeviceId, challenge.ChallengeId, Sign(me.Key, AuthPurpose.Login, challenge, me.DeviceId.ToString()));
        await me.Auth.LoginAsync(login);
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Auth.LoginAsync(login)));

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        challenge = await me.Auth.GetChallengeAsync();
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Auth.LoginAsync(new DeviceLoginRequest(
            me.DeviceId, challenge.ChallengeId, Sign(stranger, AuthPurpose.Login, challenge, me.DeviceId.ToString())))));
        challenge = await me.Auth.GetChallengeAsync();
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Auth.LoginAsync(new DeviceLoginRequest(
            me.DeviceId, challenge.ChallengeId, Sign(me.Key, AuthPurpose.ApproveLogin, challenge, me.DeviceId.ToString())))));
    }

    [Fact]
    public async Task ALoginRequestIsDecidedOnceWithTheSessionsOwnKey()
    {
        var me = await SignedInAsync();
        var request = await api.PostAsync<DesktopLogin>("api/desktop/password-login", new { me.Email, Password });
        var pending = Assert.Single(await me.Auth.GetPendingLoginsAsync());
        Assert.Equal((request.Id, LoginRequestKind.SecondFactor), (pending.Id, pending.Kind));
        Assert.Equal(HttpStatusCode.NotFound, await StatusOf(() => me.Auth.InspectLoginAsync(request.Id, "nem-ez")));

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var challenge = await me.Auth.GetChallengeAsync();
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Auth.ApproveLoginAsync(request.Id,
            new ApproveLoginRequest(null!, challenge.ChallengeId, Sign(stranger, AuthPurpose.ApproveLogin, challenge, request.Id.ToString())))));

        await me.Auth.DenyLoginAsync(request.Id, null!);
        Assert.Empty(await me.Auth.GetPendingLoginsAsync());
        challenge = await me.Auth.GetChallengeAsync();
        Assert.Equal(HttpStatusCode.NotFound, await StatusOf(() => me.Auth.ApproveLoginAsync(request.Id,
            new ApproveLoginRequest(null!, challenge.ChallengeId, Sign(me.Key, AuthPurpose.ApproveLogin, challenge, request.Id.ToString())))));
    }

    [Fact]
    public async Task PasswordDeviceNeedsTheRightPasswordAndAConfirmedEmail()
    {
        var (auth, _, _) = Client();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var email = $"api{Guid.NewGuid():N}@example.hu";
        api.Store.CreateAccount("Teszt Elek", email, Password);

        var wrong = await Assert.ThrowsAsync<ApiException>(async () => await auth.AddWithPasswordAsync(
            new PasswordDeviceRequest(email, "Rossz123", await ProofAsync(auth, key, AccountRules.EmailKey(email)))));
        Assert.Equal((HttpStatusCode.BadRequest, "Hibás e-mail cím vagy jelszó."), (wrong.StatusCode, wrong.Message));
        Assert.Equal(HttpStatusCode.Forbidden, await StatusOf(async () => await auth.AddWithPasswordAsync(
            new PasswordDeviceRequest(email, Password, await ProofAsync(auth, key, AccountRules.EmailKey(email))))));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(async () => await auth.RegisterAsync(
            new AppRegisterRequest("Teszt Elek", email, Password, await ProofAsync(auth, key, AccountRules.EmailKey(email))))));
    }

    [Fact]
    public async Task CompaniesAreSeenAndEditedByPermission()
    {
        var owner = await SignedInAsync();
        var other = await SignedInAsync();
        var id = await owner.Companies.CreateAsync(new NewCompanyInput("Közös Kft.", "12121212-1-12", false));
        Assert.Null(await other.Companies.GetAsync(id));
        Assert.Equal(HttpStatusCode.NotFound, await StatusOf(() => other.Companies.SelectAsync(id)));

        await owner.Companies.GrantAccessAsync(id, new GrantAccessInput(other.Email, CompanyPermission.Viewer));
        var seen = (await other.Companies.GetAsync(id))!;
        Assert.False(seen.CanEdit);
        Assert.Equal(HttpStatusCode.Forbidden, await StatusOf(() => other.Companies.SaveContactAsync(id, new CompanyContactInput(null, null, "1"))));
        Assert.Equal(HttpStatusCode.Forbidden, await StatusOf(() => other.Companies.GrantAccessAsync(id, new GrantAccessInput(other.Email, CompanyPermission.Owner))));

        await owner.Companies.GrantAccessAsync(id, new GrantAccessInput(other.Email, CompanyPermission.Editor));
        await other.Companies.SaveContactAsync(id, new CompanyContactInput("info@kozos.hu", null, null));
        var detail = (await owner.Companies.GetAsync(id))!;
        Assert.Equal(("info@kozos.hu", "Teszt Elek"), (detail.Contact.Email, detail.UpdatedByName));
        Assert.Equal(2, detail.Members.Count);

        await owner.Companies.RemoveAccessAsync(id, detail.Members.Single(m => m.Email == other.Email).UserId);
        Assert.Null(await other.Companies.GetAsync(id));
    }

    [Fact]
    public async Task OnlyOneBankAccountAndOneActivityArePrimary()
    {
        var me = await SignedInAsync();
        var id = await me.Companies.CreateAsync(new NewCompanyInput("Bank Kft.", "34343434-2-34", false));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Companies.SaveBankAccountAsync(id,
            CompanyBankAccountDto.Empty with { AccountNumber = "1234" })));
        var first = await me.Companies.SaveBankAccountAsync(id, CompanyBankAccountDto.Empty with { AccountNumber = "1111222233334444", IsPrimary = true });
        var second = await me.Companies.SaveBankAccountAsync(id, CompanyBankAccountDto.Empty with { AccountNumber = "5555666677778888", IsPrimary = true });
        await me.Companies.SaveActivityAsync(id, CompanyActivityDto.Empty with { Code = "6920", IsPrimary = true });
        await me.Companies.SaveActivityAsync(id, CompanyActivityDto.Empty with { Code = "7022", IsPrimary = true });

        var detail = (await me.Companies.GetAsync(id))!;
        Assert.Equal(second, Assert.Single(detail.BankAccounts, b => b.IsPrimary).Id);
        Assert.Equal("11112222-33334444", detail.BankAccounts.Single(b => b.Id == first).AccountNumber);
        Assert.Equal("7022", Assert.Single(detail.Activities, a => a.IsPrimary).Code);

        await me.Companies.DeleteBankAccountAsync(id, first);
        Assert.Equal(HttpStatusCode.NotFound, await StatusOf(() => me.Companies.DeleteBankAccountAsync(id, first)));
    }

    [Fact]
    public async Task SecurityChangesNeedThePasswordAndDisablingEndsTheSession()
    {
        var me = await SignedInAsync();
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Auth.CreateRecoveryCodesAsync("Rossz123")));
        Assert.Equal(10, (await me.Auth.CreateRecoveryCodesAsync(Password)).Codes.Count);
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOf(() => me.Auth.RequestEmailChangeAsync("uj@example.hu", "Rossz123")));

        await me.Auth.DisableTwoFactorAsync(Password);
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusOf(() => me.Auth.GetProfileAsync()));
        Assert.False(me.Session.IsSignedIn);
        var account = api.Store.FindAccount(me.Email)!;
        Assert.Empty(api.Store.PhonesOf(account));
        Assert.Empty(account.RecoveryCodes);
    }

    [Fact]
    public async Task EmailChangesOnlyWhenTheNewAddressIsConfirmed()
    {
        var me = await SignedInAsync();
        var next = $"uj{Guid.NewGuid():N}@example.hu";
        await me.Auth.RequestEmailChangeAsync(next, Password);
        Assert.Equal(me.Email, (await me.Auth.GetProfileAsync()).Email);
        await api.ConfirmAsync(next);
        Assert.Equal(next, (await me.Auth.GetProfileAsync()).Email);
    }
}
