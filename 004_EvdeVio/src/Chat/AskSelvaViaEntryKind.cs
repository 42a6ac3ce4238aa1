/*
 * The kinds of entry in the Ask SelvaVia conversation: messages and step replies.
 */
namespace EvdeVio.Chat;

public enum AskSelvaViaEntryKind
{
    User,
    Assistant,
    SensitiveReply,
    StepContinue,
    StepConfirmYes,
    StepConfirmNo,
    StepNone,
    StepCancel,
    StepYes,
    StepNo,
}
