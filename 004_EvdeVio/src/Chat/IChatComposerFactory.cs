/*
 * Declares one factory call that builds a composer session from a provider, host actions and
 * initial mute state.
 */
using SelvaVia.Chat;

namespace EvdeVio.Chat;

internal interface IChatComposerFactory
{
    ChatComposerSession Create(IChatDataProvider provider, ChatComposerHostActions hostActions, bool initialSpeakerMuted);
}
