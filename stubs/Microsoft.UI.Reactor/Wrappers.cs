// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
namespace Microsoft.UI.Reactor.Wrappers;

/// <summary>Marks a partial element record as the typed wrapper of a control; its other half is written beside it.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class GenerateReactorWrapperAttribute(Type controlType) : Attribute
{
    public Type ControlType { get; } = controlType;
    public bool AutoDiscover { get; set; } = true;
    public bool RegisterAssembly { get; set; } = true;
}

/// <summary>Names the control member that holds the wrapper's content.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class WrapContentAttribute(string memberName) : Attribute
{
    public string MemberName { get; } = memberName;
}
