namespace EvdeVio.Presentation;

internal enum InboxModelAuthRepair
{
    SignIn,
    ApiKey,
    Review,
}
