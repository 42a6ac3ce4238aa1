/*
 * Immutable record holding one tile's display text, glyph, automation identifiers and optional
 * action; only the first four values are required.
 */
using System;

namespace EvdeVio.Presentation;

/// <summary>
/// OnInvoked and AutomationName default to null, so a tile may carry no action and no explicit
/// automation name.
/// </summary>
public sealed record PageHeroTile(
    string Label,
    string Value,
    string Glyph,
    string AutomationId,
    PageHeroTone Tone = PageHeroTone.Neutral,
    bool StatusDot = false,
    Action? OnInvoked = null,
    string? AutomationName = null,
    bool IsEnabled = true);
