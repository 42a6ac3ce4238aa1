namespace EvdeVio.Services;

/// <summary>A planned activation of the app (IActivationPlanSink); nothing reads its contents yet.</summary>
internal sealed record ActivationRoute;
