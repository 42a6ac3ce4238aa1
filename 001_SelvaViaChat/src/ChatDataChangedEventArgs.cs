/*
 * Event arguments that hand subscribers one ChatDataSnapshot, fixed at construction and read-only.
 */
using System;

namespace SelvaVia.Chat;

public sealed class ChatDataChangedEventArgs : EventArgs
{
    public ChatDataChangedEventArgs(ChatDataSnapshot snapshot)
    {
        Snapshot = snapshot;
    }

    public ChatDataSnapshot Snapshot { get; }
}
