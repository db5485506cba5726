/*
 * Names a preset line as a setting, which is zero and so the default, or as vocabulary.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum PresetLineKind
{
    Setting = 0,
    Vocabulary = 1,
}
