using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TalbeZa.Components.Pages;
using TalbeZa.Services;
using TalbeZa.Shared.Models;

namespace TalbeZa.Tests;

public class ApprovalTests(ApiFixture api) : AppTest(api)
{
    [Fact]
    public async Task ApproveAScannedComputerSignIn()
    {
        // The QR sign-in is posted with an empty body, so it names no account until the phone
        // approves it. The account id is checked against it at the end.
        var email = await SignUpAsync();
        var login = await Api.PostAsync<DesktopLogin>("api/desktop/qr-login", new { });
        var app = Open("belepesek");
        Until(app, () => Assert.Contains("Nincs függő belépés", app.Markup));

        ScanSees((await Api.PostAsync<PairingStart>("api/desktop/pairing", new { Email = email, Password })).QrText);
        Click(app, "QR-kód beolvasása");
        Until(app, () => Assert.Contains("Ez párosító kód", app.Markup));

        ScanSees(login.QrText!);
        Click(app, "QR-kód beolvasása");
        Until(app, () => Assert.Contains("Belépsz ezen a számítógépen?", app.Markup));
        Click(app, "Jóváhagyás ujjlenyomattal");
        Until(app, () => Assert.Contains("Jóváhagyva", app.Markup));
        // Approval is checked on the server side too: the request turns approved and points at the
        // signed-up account.
        var request = Api.Store.LoginRequests.Single(r => r.Id == login.Id);
        Assert.Equal("approved", request.State);
        Assert.Equal(Api.Store.FindAccount(email)!.Id, request.AccountId);
    }

    [Fact]
    public async Task DenyOneOfThePendingSignInsCountedOnTheBadge()
    {
        var email = await SignUpAsync();
        // Two password sign-ins for the same account give two pending cards and a badge of 2. Each
        // card carries its own code.
        var first = await Api.PostAsync<DesktopLogin>("api/desktop/password-login", new { Email = email, Password });
        var second = await Api.PostAsync<DesktopLogin>("api/desktop/password-login", new { Email = email, Password });
        var app = Open("belepesek");
        Until(app, () => Assert.Equal(2, app.FindAll(".approve-card").Count));
        Until(app, () => Assert.Equal("2", app.Find(".bottom-nav-badge").TextContent));
        Assert.Contains($"Kód: {first.Code}", app.Markup);
        Assert.Contains($"Kód: {second.Code}", app.Markup);

        // The card is picked by its code rather than its position, so the order the page lists
        // them in does not matter.
        app.FindAll(".approve-card").First(c => c.InnerHtml.Contains($"Kód: {first.Code}"))
            .QuerySelector("button.fs-danger")!.Click();
        Until(app, () => Assert.Contains("A belépést elutasítottad.", app.Markup));
        Assert.Equal("denied", Api.Store.LoginRequests.Single(r => r.Id == first.Id).State);
        Assert.Equal("pending", Api.Store.LoginRequests.Single(r => r.Id == second.Id).State);
        // The denied card leaves the list only after the page reloads it, so this waits rather
        // than asserting at once.
        Until(app, () => Assert.DoesNotContain($"Kód: {first.Code}", app.Markup));
    }

    [Fact]
    public async Task LeavingBeforeTheFirstListArrivesEndsQuietly()
    {
        await SignUpAsync();
        var held = new TaskCompletionSource();
        // bunit's own services are asked before the Maui ones, so this AuthApi replaces the app's
        // for the page. Its requests go through HeldHandler, then the session's auth header, then
        // the real socket handler, so none reaches the API until held completes.
        Services.AddSingleton(new AuthApi(new HttpClient(new HeldHandler(held.Task)
            { InnerHandler = new AuthHeaderHandler(Session) { InnerHandler = new HttpClientHandler() } })
            { BaseAddress = Api.Address }));
        var app = Open("belepesek");
        Until(app, () => Assert.Single(app.FindComponents<Approvals>()));
        // Navigating away removes the Approvals component while its first request is still held.
        Navigation.NavigateTo("profil");
        Until(app, () => Assert.Empty(app.FindComponents<Approvals>()));

        // Releasing the gate lets the response reach a page that is gone. The renderer must then
        // raise no unhandled exception within a second.
        held.SetResult();
        await Task.WhenAny(Renderer.UnhandledException, Task.Delay(1000));
        Assert.False(Renderer.UnhandledException.IsCompleted);
    }

    /// <summary>Holds every request until the test lets them go.</summary>
    private sealed class HeldHandler(Task release) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request awaits the same task, so all of them go out together once the test
            // completes it.
            await release;
            return await base.SendAsync(request, ct);
        }
    }
}
