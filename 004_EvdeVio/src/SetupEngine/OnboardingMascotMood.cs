namespace SelvaVia.SetupEngine;

public enum OnboardingMascotMood
{
    Idle,
    Welcoming,
    Curious,
    Warning,
}
