namespace EvdeVio.Presentation;

public enum ModelProviderStatus
{
    None,
    ApiKeySaved,
    CustomProviderAdded,
    SignedIn,
    SignedInRestartRequired,
    SignInCancelled,
    SignInFailed,
    SignInInterrupted,
    RequestFailed,
    Invalid,
    SignInDelayed,
    SignInCompleted,
}
