namespace LorleNia.Windows.Phone.UI.Presets;

/// <summary>The tone of a preset sync line; the views show it as the "off", "info", "progress", "ok" or "warn" pill.</summary>
public enum PresetSyncTone
{
    Neutral,
    Info,
    Progress,
    Success,
    Attention,
}
