/*
 * Models an outgoing chat message waiting to be sent, with its local nonce, send state and
 * optional error text.
 */
using System;

namespace SelvaVia.Chat;

public record ChatQueuedMessage(
    string Id,
    string Text,
    DateTimeOffset CreatedAt,
    string LocalNonce,
    ChatQueuedMessageSendState SendState = ChatQueuedMessageSendState.Queued,
    string ErrorText = null);
