namespace SelvaVia.Chat;

public enum ChatModelCatalogStatus
{
    Loading,
    Loaded,
    Unavailable
}
