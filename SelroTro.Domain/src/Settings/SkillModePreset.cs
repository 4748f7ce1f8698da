namespace SelroTro.Domain.Settings;

/// <summary>
/// The mode-skill preset that sets the skill-mode chips at once.
/// </summary>
public enum SkillModePreset
{
    /// <summary>
    /// Each preset sets all skill-mode chips at once rather than one chip.
    /// </summary>
    Beginner,
    Pro,
    Smurf,
    /// <summary>The chips are set one by one rather than by a preset.</summary>
    Manual,
}
