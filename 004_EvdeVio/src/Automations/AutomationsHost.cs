using Microsoft.UI.Xaml;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;

namespace EvdeVio.Automations;

/// <summary>
/// The services the Automations tab borrows from its surroundings, gathered into one value. A
/// record prints as <c>host.Store</c> rather than by position, its <c>with</c> copies one field
/// without every call restating the rest, and it deconstructs into its positional members.
///
/// The host carries the gateway <i>delegate</i> rather than its current value, so the same host
/// reads the fresh gateway on every use.
///
/// <para>The theme delegate defaults to <see cref="ElementTheme.Default"/> ("no explicit palette") and
/// never to <see cref="ElementTheme.Light"/>: a host built without it (a design-catalog profile, or a
/// unit test) inherits the enclosing theme rather than resolving the hard-coded light palette.</para>
/// </summary>
/// <remarks>
/// <see cref="DraftScope"/> keys the draft store so a draft stays with its page, and
/// <see cref="Reveals"/> plus <see cref="Viewport"/> hold the reveal requests and the recorded scroll
/// offset. Each is built once per host instance; a caller that wants another set overrides the
/// property.
/// </remarks>
internal sealed record AutomationsHost(
    AutomationsStore Store,
    AutomationsText Text,
    Func<IOperatorGatewayClient> Client,
    Action OpenConnection,
    Action<string> OpenChat,
    Action<string> OpenWeb,
    Func<string, bool> CopyText,
    Func<IReadOnlyList<string>> KnownAgents)
{
    /// <summary>The standing-order and delete confirmations, mounted once on the page.</summary>
    public Func<ConfirmRequest, Task<bool>> Confirm { get; init; } = _ => Task.FromResult(false);

    /// <summary>Brings a freshly created card onto the screen; unset unless the page supplies it.</summary>
    public Action<FrameworkElement> RevealElement { get; init; }

    /// <summary>The gateway's own name for the page, read where the page is drawn.</summary>
    public Func<string> GatewayDisplayName { get; init; } = () => null;

    /// <summary>
    /// The page's resolved theme; the default means none, leaving the prompt field's palette to the
    /// enclosing theme.
    /// </summary>
    public Func<ElementTheme> ActualTheme { get; init; } = () => ElementTheme.Default;

    /// <summary>
    /// The identity the draft store keys a card under. The default value is a GUID fixed per host
    /// instance, so a second host over the same data never inherits the first one's draft; a test
    /// supplies a fixed value.
    /// </summary>
    public Func<string> DraftScope { get; init; } =
        Guid.NewGuid().ToString;

    /// <summary>Transient vertical-placement (ScrollIntoView) requests; one per host instance.</summary>
    public AutomationsRevealChannel Reveals { get; init; } = new();

    /// <summary>The recorded scroll offset of the virtualized panel; one per host instance.</summary>
    public AutomationsViewportState Viewport { get; init; } = new();
}
