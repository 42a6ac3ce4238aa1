namespace EvdeVio.Presentation;

public enum ModelProviderCatalogState
{
    Ready,
    Loading,
    Empty,
    Failed,
    Unavailable,
    Loaded,
}
