using SelvaVia.SetupEngine;

namespace EvdeVio.Presentation;

/// <summary>A hub navigation that carries a finished setup: the page opens on the agent it verified.</summary>
internal sealed record SetupNativeNavigationRequest(string PageTag, SetupNativeCompletion Completion);
