/*
 * To pair a phone, the panel requests a pairing session that provides a QR code as SVG, an expiry
 * time and an id, and shows the QR with a countdown. A background loop polls the session status
 * every two seconds. On Completed it cancels itself and raises Completed with the device name. On
 * Expired it marks the code expired and offers a button that starts a fresh session, which cancels
 * the old loop through the shared CancellationTokenSource. Dispose cancels whichever loop is
 * current.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Components.Profile;

[Authorize]
public class PhonePairingPanel : ComponentBase, IDisposable
{
    [Inject] private IPhonePairing Pairing { get; set; } = default!;

    [Parameter] public EventCallback<string> Completed { get; set; }
    [Parameter] public EventCallback Cancelled { get; set; }

    /// <summary>
    /// Null until the first StartAsync succeeds, and a spinner shows meanwhile. A later StartAsync
    /// keeps the old session on screen until the new one arrives.
    /// </summary>
    private PairingStart? start;
    private bool expired;
    private string? error;
    private CancellationTokenSource? polling;

    private string Remaining
    {
        get
        {
            // Computed at render time and read only when start is set. Example: 90.5 s left gives
            // TotalMinutes 1.508, so 1, and Seconds 30, so "1:30". The text only advances when a
            // poll tick calls StateHasChanged, roughly every two seconds.
            var left = start!.ExpiresAt - DateTime.UtcNow;
            return left <= TimeSpan.Zero ? "0:00" : $"{(int)left.TotalMinutes}:{left.Seconds:00}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "qr-box");

        if (start is null)
        {
            builder.AddMarkupContent(2, "<div class=\"auth-wait\"><span class=\"od-spinner\"></span> QR-kód készítése…</div>");
        }
        else
        {
            builder.AddMarkupContent(3, "<strong>Olvasd be az TalbeZa appal</strong>");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "qr-img " + (expired ? "expired" : ""));
            builder.AddAttribute(6, "role", "img");
            builder.AddAttribute(7, "aria-label", "Párosító QR-kód");
            // The service's SVG is inserted as raw markup so the QR draws as vector graphics
            // rather than escaped text.
            builder.AddContent(8, new MarkupString(start.QrSvg));
            builder.CloseElement();

            if (expired)
            {
                builder.AddMarkupContent(9, "<span class=\"qr-timer\">A kód lejárt.</span>");
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "fs-primary fs-inline");
                // Starts a new session, which cancels the old loop and clears the expired flag and
                // error.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
                builder.OpenComponent<Icon>(13);
                builder.AddComponentParameter(14, "Name", "refresh");
                builder.AddComponentParameter(15, "Size", 18);
                builder.CloseComponent();
                builder.AddMarkupContent(16, " Új kód");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "qr-timer");
                builder.AddMarkupContent(19, "Az appban: Párosítás QR-kóddal · még ");
                builder.AddContent(20, Remaining);
                builder.CloseElement();
            }
        }

        builder.OpenComponent<Alert>(21);
        builder.AddComponentParameter(22, "Message", error);
        builder.CloseComponent();

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "fs-link");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelled));
        builder.AddMarkupContent(26, "Mégse");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The first render shows the spinner while this awaits the first session.
    /// </summary>
    protected override Task OnInitializedAsync() => StartAsync();

    private async Task StartAsync()
    {
        // Cancels the previous loop, if any, so at most one loop keeps polling the sessions this
        // panel starts.
        polling?.Cancel();
        // Made before the request, so a panel disposed while it runs has cancelled the new loop's token.
        polling = new CancellationTokenSource();
        var token = polling.Token;
        error = null;
        expired = false;

        try
        {
            start = await Pairing.StartAsync();
            // Not awaited, so StartAsync completes and the QR renders at once. The loop reports
            // its own errors through InvokeAsync.
            _ = PollAsync(start, token);
        }
        catch (Exception e)
        {
            error = Errors.Message(e);
        }
    }

    private async Task PollAsync(PairingStart current, CancellationToken ct)
    {
        try
        {
            // The first status check happens two seconds after the QR appears. GetStatusAsync gets
            // no token, so cancellation is observed at the next wait.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(ct))
            {
                var status = await Pairing.GetStatusAsync(current.Id);

                // The loop runs outside any event handler, so state changes and callbacks are
                // marshalled onto the renderer's dispatcher.
                await InvokeAsync(async () =>
                {
                    if (status.State == PairingState.Completed)
                    {
                        polling?.Cancel();
                        await Completed.InvokeAsync(status.DeviceName ?? "telefon");
                        return;
                    }

                    expired = status.State == PairingState.Expired;
                    StateHasChanged();
                });

                // Any state other than Pending ends the loop, including Expired. Only a new
                // StartAsync polls again.
                if (status.State != PairingState.Pending) return;
            }
        }
        catch (OperationCanceledException)
        {
            // The QR was replaced or the panel closed: the old loop's task simply ends.
        }
        catch (Exception e)
        {
            // Non-cancellation failures end polling and show the message in the Alert.
            await InvokeAsync(() =>
            {
                error = Errors.Message(e);
                StateHasChanged();
            });
        }
    }

    public void Dispose()
    {
        polling?.Cancel();
        polling?.Dispose();
    }
}
