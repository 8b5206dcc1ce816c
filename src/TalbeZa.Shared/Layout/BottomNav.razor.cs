/*
 * Renders the phone bottom navigation bar: three standard links from NavItems, plus a central scan
 * link whose badge shows how many login requests are pending. The current path is read on
 * initialization and on each LocationChanged event, and it decides which link is marked active.
 * The pending count comes from IAccountActions. It is fetched once during initialization, again
 * after each navigation, and every ten seconds by a background loop. Dispose stops that loop
 * through the shared cancellation source.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using TalbeZa.Shared.Components;
using TalbeZa.Shared.Services;

namespace TalbeZa.Shared.Layout;

[Authorize]
public class BottomNav : ComponentBase, IDisposable
{
    [Inject]
    private IAccountActions Account { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Used both as the scan link's href and as the value the current path must equal exactly for
    /// that link to be active.
    /// </summary>
    public const string ScanHref = "belepesek";

    /// <summary>
    /// Shared by the polling loop and Dispose; cancelling it is what ends the loop.
    /// </summary>
    private readonly CancellationTokenSource polling = new();
    private string path = "";
    /// <summary>
    /// Last count fetched; a failed fetch leaves the previous value in place.
    /// </summary>
    private int pending;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var scanActive = path == ScanHref;

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "bottom-nav");
        builder.AddAttribute(2, "aria-label", "Fő menü");
        builder.AddContent(3, RenderItem(NavItems.Home));
        builder.AddContent(4, RenderItem(NavItems.Companies));

        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "class", "bottom-nav-item bottom-nav-scan " + (scanActive ? "active" : ""));
        builder.AddAttribute(7, "href", ScanHref);
        builder.AddAttribute(8, "aria-current", scanActive ? "page" : null);

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "bottom-nav-circle");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "scan");
        builder.AddComponentParameter(13, "Size", 26);
        builder.CloseComponent();

        // The badge appears only for a positive count: 3 renders "3" with a matching aria-label,
        // while zero renders no badge element at all.
        if (pending > 0)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "bottom-nav-badge");
            builder.AddAttribute(16, "aria-label", $"{pending} függő belépési kérés");
            builder.AddContent(17, pending);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(18, "<span>Belépés</span>");
        builder.CloseElement();

        builder.AddContent(19, RenderItem(NavItems.Profile));
        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment that is added as content, so each item renders as its own region; the
    /// active check reads path when the fragment runs within the same render.
    /// </summary>
    private RenderFragment RenderItem(NavItem item) => builder =>
    {
        var active = item.IsActive(path);

        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "class", "bottom-nav-item " + (active ? "active" : ""));
        builder.AddAttribute(22, "href", item.Href);
        builder.AddAttribute(23, "aria-current", active ? "page" : null);

        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "bottom-nav-pill");
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Name", item.Icon);
        builder.AddComponentParameter(28, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(29, "span");
        builder.AddContent(30, item.Title);
        builder.CloseElement();

        builder.CloseElement();
    };

    protected override void OnInitialized()
    {
        // Read before subscribing, so the first render already marks the right link as active.
        path = NavItems.PathOf(Navigation);
        Navigation.LocationChanged += OnLocationChanged;
    }

    protected override async Task OnInitializedAsync()
    {
        // Taken first: a component disposed during the refresh has disposed its token source.
        var token = polling.Token;
        await RefreshAsync();
        // Started without awaiting, so initialization finishes after the first refresh while the
        // loop keeps running until the token is cancelled.
        PollAsync(token);
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        path = NavItems.PathOf(Navigation);

        // Renders once right away so the active link follows navigation without waiting for the
        // count, then again after the count is refreshed; InvokeAsync runs both on the renderer's
        // context.
        _ = InvokeAsync(async () =>
        {
            StateHasChanged();
            await RefreshAsync();
            StateHasChanged();
        });
    }

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));

            // Cancelling the token makes this wait throw OperationCanceledException, which the
            // catch below absorbs, so the loop ends without surfacing an error.
            while (await timer.WaitForNextTickAsync(ct))
            {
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
            // Any exception is caught and ignored, so the badge keeps the previous count until a
            // later refresh succeeds.
            pending = await Account.GetPendingLoginCountAsync();
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
        // Cancel comes before Dispose so that a pending timer wait observes the cancellation.
        polling.Cancel();
        polling.Dispose();
    }
}
