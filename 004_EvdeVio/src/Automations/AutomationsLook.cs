namespace EvdeVio.Automations;

/// <summary>
/// Accessibility preferences observed by a window. Components receive this as ordinary input.
/// </summary>
internal readonly record struct AutomationsLook(bool ReduceMotion, bool HighContrast);
