/*
 * Seven notice kinds; None is the enum's default zero value.
 */
namespace EvdeVio.Chat;

public enum ChatNoticeKind
{
    None,
    RunFailure,
    SkillLearned,
    Hidden,
    LegacySkill,
    ModelFallback,
    System,
}
