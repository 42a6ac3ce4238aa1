/*
 * Groups the usage page state, dashboard, actions and layout for a contributors section.
 */
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal sealed record UsageContributorsProps(
    UsagePageState State,
    UsageDashboard? Dashboard,
    UsagePageProps Actions,
    UsagePageLayout Layout);
