// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using System.Collections.Immutable;
using System.Numerics;

namespace Microsoft.UI.Reactor.Animation;

public enum Edge { Left, Top, Right, Bottom }

public enum Easing { Linear, EaseInOut, Accelerate, Decelerate }

public sealed record Curve(double Milliseconds, Easing Easing)
{
    public static Curve Ease(double milliseconds, Easing easing) => new(milliseconds, easing);
}

/// <summary>How an element enters and leaves: a set of fades and slides.</summary>
public sealed record Transition(bool Fades, Edge? SlideFrom)
{
    public static Transition Fade { get; } = new(true, null);
    public static Transition Slide(Edge edge) => new(false, edge);
    public static Transition operator +(Transition left, Transition right) => new(left.Fades || right.Fades, right.SlideFrom ?? left.SlideFrom);
}

public sealed record Keyframe(float Offset, float? Opacity, Vector3? Translation, Easing? Easing);

public sealed record KeyframesBuilder(bool Loops, int Delay)
{
    public double DurationMs { get; init; }
    public ImmutableList<Keyframe> Frames { get; init; } = [];
    public KeyframesBuilder Duration(double milliseconds) => this with { DurationMs = milliseconds };
    public KeyframesBuilder Loop() => this with { Loops = true };
    public KeyframesBuilder At(float offset, float? opacity = null, Vector3? translation = null, Easing? easing = null) =>
        this with { Frames = Frames.Add(new Keyframe(offset, opacity, translation, easing)) };
}
