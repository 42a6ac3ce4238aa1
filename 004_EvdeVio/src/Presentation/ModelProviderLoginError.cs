namespace EvdeVio.Presentation;

public enum ModelProviderLoginError
{
    None,
    Request,
    TimedOut,
    UnsupportedStep,
    CancelUnconfirmed,
}
