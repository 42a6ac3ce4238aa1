/*
 * Marks a rejected chat send as an InvalidOperationException that carries only its message.
 */
using System.Diagnostics.CodeAnalysis;
using SelvaVia.Connection;
using SelvaVia.Shared;

namespace EvdeVio.Chat
{
    internal sealed class ChatSendRejectedException : InvalidOperationException
    {
        public ChatSendRejectedException(string message) : base(message) { }
    }
}
