namespace EvdeVio.Presentation;

internal enum InboxGatewayItemKind
{
    Approval,
    AutomationFailed,
    AutomationOverdue,
    ModelAuth,
    SmsMessage,
}
