namespace EvdeVio.Presentation;

/// <summary>The settings page the account menu opens: the activity, or the updates when one is available.</summary>
internal enum CompanionPageId
{
    Activity,
    Updates,
}
