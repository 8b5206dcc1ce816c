/*
 * Blazor page for signed-in users that lists pending login requests and lets the user approve or
 * deny them, either from the list or after scanning a QR code. A scan is parsed, pairing and
 * unknown codes are rejected, and the login is inspected through the API, with the scanned token
 * kept alongside it. Approve and deny both go through RunAsync, which sets busy, clears the
 * messages and refreshes the list afterwards. A background loop refreshes every three seconds
 * until Dispose cancels the shared token source.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using TalbeZa.Services;
using TalbeZa.Shared.Models;

namespace TalbeZa.Components.Pages;

[Authorize]
[Route("/belepesek")]
public partial class Approvals : ComponentBase, IDisposable
{
    [Inject] private IQrScanner Scanner { get; set; } = null!;
    [Inject] private DeviceAuthClient Auth { get; set; } = null!;
    [Inject] private AuthApi Api { get; set; } = null!;

    /// <summary>
    /// Cancelled and disposed in Dispose, and its token ends the polling loop.
    /// </summary>
    private readonly CancellationTokenSource polling = new();

    private List<LoginRequestDto>? pending;
    private Scanned? scanned;
    private string? error;
    private string? notice;
    private bool busy;

    protected override async Task OnInitializedAsync()
    {
        // Taken first: a component disposed during the refresh has disposed its token source.
        var token = polling.Token;
        await RefreshAsync();
        PollAsync(token);
    }

    private async Task ScanAsync()
    {
        error = notice = null;

        string? raw;
        try
        {
            raw = await Scanner.ScanAsync();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return;
        }
        // A null scan result ends quietly, with no error message.
        if (raw is null)
        {
            return;
        }

        var qr = QrPayload.TryParse(raw);
        if (qr is null)
        {
            error = "Ez nem TalbeZa QR-kód.";
            return;
        }
        // Pairing codes parse as valid but cannot approve a login, so they get their own message.
        if (qr.Kind == QrKind.Pair)
        {
            error = "Ez párosító kód: ez a telefon már a fiókodhoz tartozik. Belépéshez a számítógép belépőoldalán lévő kódot olvasd be.";
            return;
        }

        busy = true;
        try
        {
            // The QR token is kept with the inspected request so that approve or deny can pass it
            // back.
            scanned = new Scanned(await Api.InspectLoginAsync(qr.Id, qr.Token), qr.Token);
        }
        catch (Exception ex)
        {
            error = Shared.Services.Errors.Message(ex);
        }
        finally
        {
            busy = false;
        }
    }

    private Task ApproveAsync(LoginRequestDto request, string? token) =>
        RunAsync(async () =>
        {
            await Auth.ApproveLoginAsync(request, token);
            notice = $"Jóváhagyva: {request.Browser}. A számítógépen most belépsz.";
        });

    private Task DenyAsync(LoginRequestDto request, string? token) =>
        RunAsync(async () =>
        {
            await Api.DenyLoginAsync(request.Id, token);
            notice = "A belépést elutasítottad.";
        });

    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = notice = null;
        try
        {
            await action();
            // Reached only when the action completes; after any exception the scanned request
            // stays set.
            scanned = null;
        }
        catch (DeviceKeyException ex) when (ex.Superseded)
        {
        }
        catch (Exception ex)
        {
            error = ex is DeviceKeyException dkx ? dkx.Message : Shared.Services.Errors.Message(ex);
        }
        finally
        {
            busy = false;
        }
        // Runs after the finally block, so the list is refreshed whatever the outcome, including
        // the ignored superseded case.
        await RefreshAsync();
    }

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A tick that falls during a scan or action is skipped, and the next try comes
                // three seconds later.
                if (busy) continue;
                // InvokeAsync runs the refresh on the component's dispatcher, and StateHasChanged
                // is needed because no UI event triggers a re-render here.
                await InvokeAsync(async () =>
                {
                    await RefreshAsync();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            pending = await Api.GetPendingLoginsAsync();
        }
        catch (Exception ex)
        {
            // The ??= keeps an error that is already shown, such as one from a failed approval,
            // rather than replacing it with this one.
            error ??= Shared.Services.Errors.Message(ex);
        }
    }

    public void Dispose()
    {
        // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which PollAsync
        // catches so that the loop ends quietly.
        polling.Cancel();
        polling.Dispose();
    }

    private sealed record Scanned(LoginRequestDto Request, string Token);
}
