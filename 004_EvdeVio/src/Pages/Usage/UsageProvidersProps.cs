/*
 * Carries the page state and controller that the providers section reads and acts through.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using SelvaVia.Shared.Usage;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal sealed record UsageProvidersProps(UsagePageState State, UsagePageController Controller);
