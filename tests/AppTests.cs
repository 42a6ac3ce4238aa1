using EvdeVio.Automations;
using EvdeVio.Helpers;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Cron;
using Xunit;

namespace SelvaVia.Tests;

public sealed class AppTests
{
    private static (ReactorRoot Root, List<string> Log) MountToast(AutomationsNotice notice, bool isLatest = true, bool withAction = false)
    {
        var log = new List<string>();
        var props = new AutomationToastProps(notice, new AutomationsText(LocalizationHelper.GetString), isLatest, id => log.Add($"dismiss {id}"))
        {
            ActionLabel = withAction ? "Retry" : null,
            Action = withAction ? () => log.Add("retry") : null,
        };
        return (new ReactorRoot(() => Factories.Component<AutomationToast, AutomationToastProps>(props)), log);
    }

    [Fact]
    public async Task FailedRunToastStaysUntilClosedAndRunsItsRecoveryBeforeDismissing()
    {
        var (root, log) = MountToast(new AutomationsNotice(AutomationsNoticeKind.RunFailed, "Nightly backup", Detail: "disk full") { Id = 7 }, withAction: true);
        using (root)
        {
            var bar = Assert.IsType<InfoBarElement>(root.Tree.FindById("AutomationsNotice"));
            Assert.Equal(InfoBarSeverity.Error, bar.Severity);
            Assert.True(bar.IsClosable);
            Assert.Equal("Retry", bar.ActionButtonContent);
            Assert.Contains("Nightly backup", bar.Message);
            Assert.Contains("disk full", bar.Message);
            Assert.Empty(log);

            await bar.Click();
            Assert.Equal(["retry", "dismiss 7"], log);

            bar.OnClosed!();
            Assert.Equal("dismiss 7", log[^1]);
        }
    }

    [Theory]
    [InlineData("not-due", InfoBarSeverity.Informational, false)]
    [InlineData("already-running", InfoBarSeverity.Informational, false)]
    [InlineData("invalid-spec", InfoBarSeverity.Error, true)]
    [InlineData(null, InfoBarSeverity.Error, true)]
    public void RunNotStartedToastIsAnErrorUnlessTheRunWasMerelyNotDueOrAlreadyRunning(string? reason, InfoBarSeverity severity, bool closable)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        try
        {
            var (root, log) = MountToast(new AutomationsNotice(AutomationsNoticeKind.RunNotStarted, "Report", reason) { Id = 3 }, isLatest: false);
            using (root)
            {
                var bar = Assert.IsType<InfoBarElement>(root.Tree.FindById("AutomationToastMessage:3"));
                Assert.Equal(severity, bar.Severity);
                Assert.Equal(closable, bar.IsClosable);
                Assert.Equal(closable, bar.OnClosed is not null);
                Assert.Null(bar.ActionButtonContent);
            }

            Assert.Empty(log);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
