namespace EvreVan.REPO.SaveMaster;

/// <summary>Only one dialog is shown over the manager at a time.</summary>
internal enum DialogMode
{
    None,
    NewSave,
    Rename,
    Delete,
    Load
}
