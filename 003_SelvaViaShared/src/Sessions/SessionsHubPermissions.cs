using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvaVia.Shared.Sessions;

/// <summary>
/// What the connected gateway lets the browser do, derived from
/// <c>hello-ok</c>'s <c>{ auth.scopes, features.methods }</c> which
/// the hub captures at the handshake. Scopes are a CAPABILITY
/// grant, not an identity tier, so a future <c>operator.sessions.write</c>
/// is honored through the same <c>CanWrite</c> path without a UI
/// change.
/// </summary>
public sealed record SessionsHubPermissions(
    bool IsConnected,
    IReadOnlyCollection<string> Scopes,
    IReadOnlyCollection<string> AdvertisedMethods)
{
    /// <summary>
    /// Scope names granted by the gateway.
    /// </summary>
    public const string AdminScope = "operator.admin";
    public const string WriteScope = "operator.write";

    /// <summary>
    /// Shared instance with no scopes, so every permission check on it returns false.
    /// </summary>
    public static SessionsHubPermissions Disconnected { get; } = new(
        IsConnected: false,
        Scopes: Array.Empty<string>(),
        AdvertisedMethods: Array.Empty<string>());

    public bool IsAdmin => IsConnected && Has(AdminScope);

    /// <summary>
    /// Admin implies write. The sessions-specific write scope is accepted alongside the general
    /// one, and a disconnected hub grants neither.
    /// </summary>
    public bool CanWrite => IsConnected && (IsAdmin || Has(WriteScope) || Has("operator.sessions.write"));

    /// <summary>
    /// An empty <c>AdvertisedMethods</c> list means unknown/unadvertised,
    /// so every method is treated as supported.
    /// </summary>
    public bool Supports(string method) => AdvertisedMethods.Count == 0
        || AdvertisedMethods.Contains(method, StringComparer.Ordinal);

    /// <summary>
    /// An already archived row needs write permission; archiving an
    /// active row needs admin.
    /// </summary>
    public bool CanDelete(SessionInfo row) => row.Archived
        ? CanWrite
        : IsAdmin;

    /// <summary>
    /// Both the admin scope and the advertised list method are required. When no methods are
    /// advertised, admin alone is enough, because Supports then returns true.
    /// </summary>
    public bool CanManageWorktrees => IsAdmin && Supports("worktrees.list");

    /// <summary>
    /// Scope names match ordinally, so a differently cased scope grants nothing.
    /// </summary>
    private bool Has(string scope) => Scopes.Contains(scope, StringComparer.Ordinal);
}
