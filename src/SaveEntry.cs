using System.Collections.Generic;

namespace EvreVan.REPO.SaveMaster;

/// <summary>
/// One row of the manager: the game's readers fill the texts once per refresh, so drawing a frame
/// never reads a save file.
/// </summary>
internal sealed class SaveEntry(string fileName)
{
    public string FileName { get; } = fileName;
    public string DisplayName { get; set; } = fileName;
    public string DateText { get; set; } = string.Empty;
    public string LevelText { get; set; } = string.Empty;
    public string CurrencyText { get; set; } = string.Empty;
    public string TotalHaulText { get; set; } = string.Empty;
    public float TimePlayedSeconds { get; set; }
    public List<string> PlayerNames { get; set; } = [];

    /// <summary>Newest first, as the game lists them.</summary>
    public List<string> Backups { get; set; } = [];

    public bool IsValid { get; set; }
    public int BackupCount => Backups.Count;
    public string PlayerNamesText => PlayerNames.Count > 0 ? string.Join(", ", PlayerNames) : "none";
}
