/*
 * Shows an agent identity badge as a templated chat welcome avatar, and pairs a tool name with an
 * identity strength in a small record.
 */
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Chat;
using EvdeVio.Chat;
using EvdeVio.Controls;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using Windows.UI;

namespace EvdeVio.Chat;

internal sealed class NativeChatWelcomeAvatar : Control
{
    /// <summary>
    /// One badge instance lives for the control's lifetime, so both Update and OnApplyTemplate work
    /// on the same object.
    /// </summary>
    private readonly AgentIdentityBadge badge = new();

    public NativeChatWelcomeAvatar()
    {
        Template = (ControlTemplate)Application.Current.Resources["ChatWelcomeAvatarTemplate"];
    }

    internal void Update(WorkspaceAgent? agent, double size, IChatAgentAvatarImageSource? imageSource = null)
    {
        // Reinitializes the existing badge as the main badge, so the avatar already placed in the
        // template changes without re-templating.
        badge.Initialize(agent, isMain: true, size, imageSource);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ((ContentPresenter)GetTemplateChild("AvatarRoot")).Content = badge;
    }
}

internal readonly record struct NativeToolIdentity(string Name, ChatToolIdentityStrength Strength);
