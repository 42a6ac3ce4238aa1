/*
 * Values for an effort gauge: selected stop, stop count, off state.
 */
namespace EvdeVio.Chat;

internal sealed record ChatEffortGaugeProps(int SelectedIndex, int StopCount, bool IsOff);
