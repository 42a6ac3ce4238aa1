/*
 * Ways a custom provider entry can be invalid; None is the zero default.
 */
namespace EvdeVio.Presentation;

public enum CustomProviderValidationError
{
    None,
    InvalidProviderId,
    ProviderIdReserved,
    ProviderIdInUse,
    InvalidBaseUrl,
    ApiKeyRequired,
    MissingModels,
    InvalidModelId,
}
