/*
 * Computes, from elapsed time, the pose of an animated claw icon: a body transform, a jaw
 * rotation, a horizontal flip and spark opacity and scale. At returns a fixed pose when inactive
 * or under reduced motion. Otherwise it samples the looping Flex and Snip keyframes by cycle
 * percentage. SelectSurprise hashes a key and salt to pick, about 5% of the time, one of the
 * twelve Surprises. Passing that index to At replaces the loop sample from 4.8 seconds on, for the
 * surprise's duration times its repeat count.
 */
using System;
using System.Runtime.CompilerServices;

namespace EvdeVio.Chat;

/// <summary>Frame-for-frame translation of the working-claw prototype's CSS timeline.</summary>
internal static class ChatWorkingClawMotion
{
    /// <summary>Outer clip-path copied directly from the prototype, including its interior outline cutout.</summary>
    internal const string BodyPath = "M8.2 10 A5.2 5.2 0 1 0 8.2 20.4 A5.2 5.2 0 0 0 8.2 10 Z M10.2 20 C14.5 20.8 19 18.6 22.3 13.2 C21 12.9 19.7 12.7 18.4 12.8 L17.5 14.6 L16 12.9 L14.3 14.5 L13.5 13 L11.5 14.2 Z";
    /// <summary>
    /// Jaw outline in the same path syntax as BodyPath; it is turned by the Jaw value that At
    /// computes.
    /// </summary>
    internal const string JawPath = "M5.6 12.2 C5.2 5.6 10.4 1.4 15.6 2 C19.4 2.6 21.8 5.2 22.6 8.2 C20.9 7.7 19.2 7.6 17.6 7.9 L16.9 6.3 L15.2 8.5 C13.6 9.4 12.2 10.9 11.6 12.4 L6.8 13 Z";
    /// <summary>
    /// Loop length. At 3.0 seconds the loop is at 0.6 / 2.4 * 100 = 25%.
    /// </summary>
    internal const double CycleSeconds = 2.4;
    internal const double SurpriseDelaySeconds = 4.8;
    /// <summary>
    /// Matches the number of entries in Surprises, so SelectSurprise only yields indexes 0 through
    /// 11.
    /// </summary>
    internal const int SurpriseCount = 12;

    /// <summary>
    /// In surprise 0, a Scale of -1 is read back as Sample.Flip rather than applied as a body
    /// scale.
    /// </summary>
    internal readonly record struct Pose(
        double Rotation = 0, double X = 0, double Y = 0,
        double Scale = 1, double RotationY = 0);

    internal readonly record struct Sample(
        Pose Body, double Jaw,
        double Flip = 1, double SparkOpacity = 0, double SparkScale = 1);

    /// <summary>
    /// Percent runs from 0 to 100 and must ascend within an array; Interpolate relies on that
    /// order.
    /// </summary>
    private readonly record struct Frame(double Percent, Pose Pose);

    /// <summary>
    /// A null Jaw keeps the loop's jaw, and Count repeats the body and jaw timeline back to back.
    /// </summary>
    private sealed record Motion(
        double Duration, Frame[] Body, Frame[]? Jaw = null,
        bool EaseInOut = false, int Count = 1);

    /// <summary>
    /// FNV-1a over the UTF-16 characters, then mixed with salt. If the result is 7012, then 7012 %
    /// 1000 = 12 &lt; 50 and the index is 7012 / 1000 % 12 = 7. If it is 12345, then 345 ≥ 50 and
    /// the result is -1, meaning no surprise.
    /// </summary>
    internal static int SelectSurprise(string key, uint salt, bool eligible = true)
    {
        var value = 2166136261u;
        foreach (var character in key)
            value = (value ^ character) * 16777619u;
        value ^= salt;
        return eligible && value % 1000 < 50 ? (int)(value / 1000 % SurpriseCount) : -1;
    }

    /// <summary>
    /// The second positional argument is rotation. The spark tracks also store a plain scalar
    /// there.
    /// </summary>
    private static Frame F(
        double percent, double rotation = 0, double x = 0, double y = 0,
        double scale = 1, double rotationY = 0) => new(percent,
        new(rotation, x, y, scale, rotationY));

    /// <summary>
    /// Uses the first frame whose Percent is at least percent, easing from its predecessor. Beyond
    /// the last frame it returns the last pose. By default the curve is ease-out (0, 0, 0.58, 1);
    /// easeInOut gives (0.42, 0, 0.58, 1). For Flex at 13%, between -4 at 10% and 3 at 16%, unit is
    /// 0.5 and ease-out puts the rotation past the midpoint of -0.5.
    /// </summary>
    private static Pose Interpolate(
        Frame[] frames, double percent, bool easeInOut = false, bool linear = false)
    {
        for (var i = 1; i < frames.Length; i++)
        {
            if (percent > frames[i].Percent)
                continue;
            var (from, to) = (frames[i - 1], frames[i]);
            var unit = Math.Clamp(
                (percent - from.Percent) / (to.Percent - from.Percent), 0, 1);
            var amount = linear ? unit : Bezier(
                unit, easeInOut ? 0.42 : 0, 0, 0.58, 1);
            double Mix(double a, double b) => a + (b - a) * amount;
            return new(
                Mix(from.Pose.Rotation, to.Pose.Rotation), Mix(from.Pose.X, to.Pose.X),
                Mix(from.Pose.Y, to.Pose.Y), Mix(from.Pose.Scale, to.Pose.Scale),
                Mix(from.Pose.RotationY, to.Pose.RotationY));
        }
        return frames[^1].Pose;
    }

    /// <summary>
    /// Endpoints are fixed at (0,0) and (1,1). Thirty-two bisection steps find the curve parameter
    /// whose x matches, assuming x rises monotonically. It then returns y at that parameter.
    /// </summary>
    internal static double Bezier(double x, double x1, double y1, double x2, double y2)
    {
        double Coordinate(double t, double p1, double p2) =>
            3 * (1 - t) * (1 - t) * t * p1 + 3 * (1 - t) * t * t * p2 + t * t * t;
        double low = 0, high = 1;
        for (var i = 0; i < 32; i++)
        {
            var middle = (low + high) / 2;
            if (Coordinate(middle, x1, x2) < x) low = middle;
            else high = middle;
        }
        return Coordinate((low + high) / 2, y1, y2);
    }

    private static readonly Frame[] Flex =
    [
        F(0), F(6), F(10, -4), F(16, 3), F(22, -4), F(26, -4), F(32, 3), F(42), F(100)
    ];

    /// <summary>
    /// Only the Rotation slot is used, as the jaw angle. It rests at -10 and snaps open twice.
    /// </summary>
    private static readonly Frame[] Snip =
    [
        F(0, -10), F(6, -10), F(10, -26), F(16, 4), F(22, -24), F(26, -24), F(32, 4),
        F(42, -10), F(100, -10)
    ];

    /// <summary>
    /// Index 0 drives Flip only, index 2 is sampled linearly, and index 3 also drives the sparks.
    /// </summary>
    private static readonly Motion[] Surprises =
    [
        new(1.2, [F(0), F(20, scale: -1), F(80, scale: -1), F(100)], null, true),
        new(0.65, Flex, Snip, false, 2),
        new(0.9, [F(0), F(100, rotationY: 360)]),
        new(1.2,
            [F(0), F(8), F(12, x: -2), F(16, x: 5), F(22, x: -2), F(26, x: -2), F(30, x: 5),
             F(38), F(46, -6, -3), F(52, 4, 8), F(62), F(100)],
            [F(0, -10), F(8, -10), F(12, -16), F(16, 4), F(22, -16), F(26, -16), F(30, 4),
             F(38, -10), F(46, -18), F(52, 6), F(62, -10), F(100, -10)]),
        new(0.9,
            [F(0), F(55), F(62, -120, 0, -3), F(70, -240, 0, -3), F(78, -360), F(100, -360)]),
        new(2.4, [F(0), F(30, scale: 1.08), F(55), F(100)],
            [F(0, -10), F(60, -10), F(70, -24), F(76, 2), F(86, -10), F(100, -10)], true),
        new(1.2,
            [F(0), F(15, -8), F(30), F(55, 8), F(70), F(100)],
            [F(0, -10), F(10, -20), F(15, 2), F(25, -10), F(50, -20), F(55, 2), F(65, -10),
             F(100, -10)]),
        new(1.2,
            [F(0), F(55), F(62, scale: .72, y: 5), F(72, scale: .72, y: 5),
             F(78, scale: 1.06, y: -1.5), F(84), F(100)],
            [F(0, -10), F(55, -10), F(62, -2), F(72, -2), F(78, -28), F(86, -10), F(100, -10)]),
        new(2.8,
            [F(0), F(10), F(35, 10, 0, 1), F(55, 14, 0, 1.4), F(60, 15, 0, 1.5),
             F(64, -3, 0, -.5), F(70), F(100)],
            [F(0, -10), F(10, -10), F(35, -16), F(60, -21), F(64, -6), F(70, -24), F(74, 4),
             F(80, -22), F(84, 4), F(90, -10), F(100, -10)]),
        new(1.8,
            [F(0), F(30), F(40, -14), F(62, -14), F(70, 4), F(76), F(100)],
            [F(0, -10), F(30, -10), F(40, -16), F(62, -16), F(70, -6), F(76, -10), F(100, -10)]),
        new(1.8,
            [F(0), F(30), F(36, x: 2.5), F(40, x: 1), F(46, x: 2.5), F(50, x: 1), F(56, x: 2.5),
             F(64), F(100)],
            [F(0, -10), F(26, -10), F(30, -30), F(36, 8), F(42, -30), F(46, 8), F(52, -30),
             F(56, 8), F(64, -10), F(100, -10)]),
        new(2.4,
            [F(0), F(6), F(10, -4), F(55, -4), F(58, 3), F(62, -4), F(66, 3), F(70, -4),
             F(74, 3), F(80), F(100)],
            [F(0, -10), F(6, -10), F(10, -26), F(55, -26), F(58, 4), F(62, -24), F(66, 4),
             F(70, -22), F(74, 4), F(80, -10), F(100, -10)])
    ];

    private static readonly Frame[] SparkOpacity =
        [F(0), F(46), F(52, 1), F(58), F(100)];

    private static readonly Frame[] SparkScale =
        [F(0, .4), F(46, .4), F(52, 1.2), F(58, 1.5), F(100, 1.5)];

    internal static Sample At(
        double seconds, bool active, bool reducedMotion, int surprise = -1)
    {
        // Idle pose: the body is tilted 8 and the jaw is at -4.
        if (!active)
            return new(new(8), -4);
        // Static pose with the jaw at Snip's resting -10.
        if (reducedMotion)
            return new(new(0), -10, 1, 0, 1);
        seconds = Math.Max(0, seconds);
        var percent = seconds % CycleSeconds / CycleSeconds * 100;
        var sample = new Sample(
            Interpolate(Flex, percent), Interpolate(Snip, percent).Rotation);
        // Both -1 and any index out of range fall back to the plain loop.
        if (surprise < 0 || surprise >= Surprises.Length)
            return sample;

        var surpriseMotion = Surprises[surprise];
        var surpriseSeconds = seconds - SurpriseDelaySeconds;
        // For surprise 1, the window is 0.65 * 2 = 1.3 seconds, from 4.8 s to 6.1 s. Outside it
        // the loop sample stands.
        if (surpriseSeconds < 0 ||
            surpriseSeconds >= surpriseMotion.Duration * surpriseMotion.Count)
        {
            return sample;
        }
        // Percent within the current repetition. For surprise 1 at 5.45 s, 0.65 % 0.65 = 0, so the
        // second pass starts at 0%.
        percent = surpriseSeconds % surpriseMotion.Duration /
            surpriseMotion.Duration * 100;
        var pose = Interpolate(
            surpriseMotion.Body, percent, surpriseMotion.EaseInOut, surprise == 2);
        // The body keeps the loop pose, and only Flip takes the interpolated scale.
        if (surprise == 0)
        {
            sample = sample with { Flip = pose.Scale };
        }
        else
        {
            // The surprise replaces the whole body pose, and the spark values are reset to their
            // defaults for every surprise but 3.
            sample = sample with
            {
                Body = pose,
                Jaw = surpriseMotion.Jaw is null ? sample.Jaw
                    : Interpolate(surpriseMotion.Jaw, percent).Rotation,
                SparkOpacity = surprise == 3
                    ? Interpolate(SparkOpacity, percent).Rotation : 0,
                SparkScale = surprise == 3
                    ? Interpolate(SparkScale, percent).Rotation : 1
            };
        }
        return sample;
    }
}
