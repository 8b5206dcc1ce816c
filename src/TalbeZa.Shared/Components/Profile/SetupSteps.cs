using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TalbeZa.Shared.Components.Profile;

/// <summary>
/// Egy profiltulajdonos használatbavételi útmutatója: hogyan telepíti az appot,
/// és hogyan párosítja QR-kóddal valamelyik telefonját.
/// </summary>
[Authorize]
public class SetupSteps : ComponentBase
{
    /// <summary>
    /// The steps are one fixed markup block, so every profile owner sees the same text and the same
    /// relative "app" download link.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<ol class=\"prof-steps\"><li>Telepítsd a telefonodra az TalbeZa appot: <a href=\"app\" target=\"_blank\">letöltés</a>.</li>\n    <li>Az appban válaszd a <strong>Párosítás QR-kóddal</strong> lehetőséget.</li>\n    <li>Olvasd be a QR-kódot, és erősítsd meg ujjlenyomattal.</li></ol>");
    }
}
