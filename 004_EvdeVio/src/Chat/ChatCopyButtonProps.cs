/*
 * Plain data record holding the text, label, copy callback and options for one chat copy button.
 */
using System;

namespace EvdeVio.Chat;

internal sealed record ChatCopyButtonProps(
    string Identity,
    string Text,
    string Label,
    Func<string, bool>? TryCopy = null,
    Action<bool>? FocusChanged = null,
    TimeSpan? ResetAfter = null,
    bool UseInstanceAutomationId = false);
