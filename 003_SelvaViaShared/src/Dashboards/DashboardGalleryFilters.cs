/*
 * Holds a gallery search query and sort order, defaulting to updated.
 */
namespace SelvaVia.Shared.Dashboards;

public sealed record DashboardGalleryFilters(string Query = "", DashboardGallerySort Sort = DashboardGallerySort.Updated);
