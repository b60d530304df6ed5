namespace EvreVan.REPO.SaveMaster;

/// <summary>Which file of a save a load starts from: the main file, or a backup restored over it first.</summary>
internal enum RestorePoint
{
    Current,
    LatestBackup,
    OldestBackup
}
