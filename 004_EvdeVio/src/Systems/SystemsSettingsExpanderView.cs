using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Systems;

/// <summary>One machine or worker row: its header and commands, the details when expanded.</summary>
internal sealed class SystemsSettingsExpanderView : Component<SystemsSettingsExpanderProps>
{
    public override Element Render() =>
        Expander("", VStack(16, Props.Details ?? Empty(), Props.MachineDetails ?? Empty()), Props.IsExpanded, Props.Expanded)
            .HeaderContent(Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                (Props.Header ?? Empty()).Grid(0, 0), (Props.Actions ?? Empty()).Grid(0, 1)))
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .AutomationName(Props.Name)
            .HelpText(Props.Help)
            .Set(control => Props.Track(control))
            .AutomationId("SystemsRow_" + Props.Id);
}
