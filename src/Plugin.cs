/*
 * Adds an in-game IMGUI save manager for R.E.P.O. as a BepInEx plugin. It lists save folders read
 * through the game's StatsManager, and it creates, clones, renames, deletes and loads saves,
 * optionally restoring a backup into the main file first. Non-public game fields are reached
 * through reflection handles resolved once. The password read from StatsManager is used to rewrite
 * the team name keys inside each .es3 file. Harmony patches from this assembly are applied in
 * Awake and reach the plugin through the static Instance and its internal members. Loads run as a
 * coroutine guarded by _operationRunning, and operation outcomes go to PublishStatus, which logs
 * them and shows a four-second toast.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EvreVan.REPO.SaveMaster;

/// <summary>
/// BepInEx discovers the plugin through this attribute; PluginGuid also names the Harmony instance,
/// so UnpatchSelf in OnDestroy removes only the patches registered under it.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "EvreVan.REPO.SaveMaster";
    public const string PluginName = "SaveMaster";
    public const string PluginVersion = "1.1.3";

    private const int WindowWidth = 840;
    private const int WindowHeight = 590;
    /// <summary>
    /// Minimum gap in unscaled seconds between unforced refreshes; RefreshSaves compares it against
    /// Time.unscaledTime, so game pause or time scaling does not stretch it.
    /// </summary>
    private const float RefreshCooldown = 0.5f;

    /// <summary>
    /// Reflection handles for non-public game fields, resolved once when the class is first used.
    /// AccessTools.Field yields null when a field is not found, so every use below goes through a
    /// null-conditional call or the null checks in SetFieldValue.
    /// </summary>
    private static readonly FieldInfo SaveFileCurrentField = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
    private static readonly FieldInfo TeamNameField = AccessTools.Field(typeof(StatsManager), "teamName");
    private static readonly FieldInfo TeamNameChangedField = AccessTools.Field(typeof(StatsManager), "teamNameChanged");
    /// <summary>
    /// The string read through this handle is passed as the AES password in WriteTeamName, so
    /// rewritten keys use the same password the running StatsManager holds.
    /// </summary>
    private static readonly FieldInfo Es3PasswordField = AccessTools.Field(typeof(StatsManager), "totallyNormalString");
    private static readonly FieldInfo MenuPageSavesMaxSaveFilesField = AccessTools.Field(typeof(MenuPageSaves), "maxSaveFiles");
    private static readonly FieldInfo RunManagerAllPlayersDeadField = AccessTools.Field(typeof(RunManager), "allPlayersDead");
    private static readonly FieldInfo RunManagerLevelFailedField = AccessTools.Field(typeof(RunManager), "levelFailed");
    private static readonly FieldInfo RunManagerGameOverField = AccessTools.Field(typeof(RunManager), "gameOver");

    /// <summary>
    /// Rows shown in the manager. RefreshSavesAsync replaces its contents wholesale, and it is also
    /// searched by file name for the current save's display name and for the quick-load entry.
    /// </summary>
    private readonly List<SaveEntry> _saveEntries = [];

    private Harmony? _harmony;
    /// <summary>
    /// All config entries are assigned in Awake; the null-forgiving dereferences elsewhere rely on
    /// Awake having run before Update, OnGUI or any patch callback.
    /// </summary>
    private ConfigEntry<KeyCode>? _menuKey;
    private ConfigEntry<KeyCode>? _quickLoadKey;
    private ConfigEntry<bool>? _enableQuickLoad;
    private ConfigEntry<bool>? _autoLoadCheckpointOnDeath;
    private ConfigEntry<bool>? _preventGameDeletes;
    private ConfigEntry<bool>? _allowManagerDeletes;

    /// <summary>
    /// Persists the main window position across frames; OnGUI feeds GUI.Window's dragged result
    /// through ClampWindow before storing it back.
    /// </summary>
    private Rect _windowRect = new(40f, 40f, WindowWidth, WindowHeight);
    private Vector2 _scrollPosition;
    private bool _menuOpen;
    /// <summary>
    /// True while RefreshSavesAsync awaits the game's folder scan; it blocks overlapping refreshes
    /// and switches the list area to a loading label.
    /// </summary>
    private bool _loadingSaves;
    /// <summary>
    /// Set for the span of LoadSaveRoutine, from after its checks until after the post-load reload.
    /// While it is set, a second load, a quick load, a new snapshot and an auto-load on death are
    /// all refused.
    /// </summary>
    private bool _operationRunning;
    /// <summary>
    /// Cursor state captured when the menu opens and written back when it closes, so the game gets
    /// back whatever visibility and lock it had before.
    /// </summary>
    private bool _storedCursorVisible;
    private CursorLockMode _storedCursorLockMode;
    /// <summary>
    /// Starts one cooldown in the past so the first unforced refresh passes: at time 0, 0 - (-0.5)
    /// = 0.5, which is not below 0.5.
    /// </summary>
    private float _lastRefreshTime = -RefreshCooldown;
    /// <summary>
    /// Unscaled time at which the current toast stops drawing; PublishStatus sets it four seconds
    /// ahead.
    /// </summary>
    private float _statusMessageUntil;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Dialog state. _dialogSave and _dialogRestorePoint capture the row and restore point chosen
    /// when the dialog opened, and CloseDialog resets all three together.
    /// </summary>
    private DialogMode _dialogMode;
    private SaveEntry? _dialogSave;
    private RestorePoint _dialogRestorePoint;
    private string _newSaveName = string.Empty;
    private string _renameSaveName = string.Empty;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; static helpers reach the logger through Instance?.,
    /// so they do nothing when no plugin is alive.
    /// </summary>
    internal static Plugin? Instance { get; private set; }
    /// <summary>
    /// True only while DeleteSave is inside its SaveFileDelete call, which lets
    /// ShouldBlockVanillaDelete tell the manager's own deletion apart from game-initiated ones.
    /// </summary>
    internal static bool ManagedDeleteInProgress { get; private set; }

    /// <summary>
    /// Instance is set first and config entries are bound before PatchAll, so any patched code that
    /// runs after patching finds both in place.
    /// </summary>
    private void Awake()
    {
        Instance = this;

        _menuKey = Config.Bind(
            "Controls",
            "ManagerKey",
            KeyCode.F6,
            "Key used to open the SaveMaster manager.");

        _quickLoadKey = Config.Bind(
            "Controls",
            "QuickLoadKey",
            KeyCode.F8,
            "Key used to load the current save without opening the manager.");

        _enableQuickLoad = Config.Bind(
            "Controls",
            "EnableQuickLoad",
            true,
            "Allow the quick-load key to reload the current save.");

        _autoLoadCheckpointOnDeath = Config.Bind(
            "Safety",
            "AutoLoadCheckpointOnDeath",
            true,
            "Automatically load the current checkpoint instead of advancing the failure flow when all players die.");

        _preventGameDeletes = Config.Bind(
            "Safety",
            "PreventGameDeletes",
            true,
            "Block R.E.P.O. from deleting saves after death or through vanilla flows.");

        _allowManagerDeletes = Config.Bind(
            "Safety",
            "AllowManagerDeletes",
            true,
            "Allow saves to be deleted from the SaveMaster manager after confirmation.");

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    /// <summary>
    /// A menu-key press is handled first and returns, so the same frame never also processes Escape
    /// or quick load. While the menu is open, Escape closes an open dialog before it closes the
    /// menu. Quick load is considered only while the menu is closed.
    /// </summary>
    private void Update()
    {
        if (HotkeyInput.GetKeyDown(_menuKey!.Value))
        {
            SetMenuOpen(!_menuOpen);
            return;
        }

        if (_menuOpen)
        {
            if (HotkeyInput.GetKeyDown(KeyCode.Escape))
            {
                if (_dialogMode != DialogMode.None)
                {
                    CloseDialog();
                }
                else
                {
                    SetMenuOpen(false);
                }
            }

            return;
        }

        // Quick load also requires that no text input is active, so pressing the key while typing
        // in a game text field does not reload the save.
        if (_enableQuickLoad!.Value && HotkeyInput.GetKeyDown(_quickLoadKey!.Value) && NoTextInputActive())
        {
            QuickLoadCurrentSave();
        }
    }

    /// <summary>
    /// LateUpdate runs after every Update, so this overrides any cursor change made earlier in the
    /// frame while the menu is open.
    /// </summary>
    private void LateUpdate()
    {
        if (!_menuOpen)
        {
            return;
        }

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// Closing the menu restores the stored cursor state before the patches are removed and
    /// Instance is cleared.
    /// </summary>
    private void OnDestroy()
    {
        SetMenuOpen(false);
        _harmony?.UnpatchSelf();
        Instance = null;
    }

    /// <summary>
    /// The toast draws whether or not the menu is open. The dialog is drawn after the main window
    /// as its own window so it layers over the list.
    /// </summary>
    private void OnGUI()
    {
        DrawStatusMessage();

        if (_menuOpen)
        {
            // GUI.Window returns the rectangle after any drag this event; clamping it before
            // storing keeps at least 8 pixels of the window on screen.
            _windowRect = ClampWindow(GUI.Window(GetInstanceID(), _windowRect, DrawManagerWindow, PluginName));
        }

        DrawDialog();
    }

    /// <summary>
    /// Repeated calls with the same state do nothing. Either transition closes any dialog. Opening
    /// saves the cursor state, frees the cursor and forces a list refresh; closing writes back the
    /// saved cursor state.
    /// </summary>
    private void SetMenuOpen(bool open)
    {
        if (_menuOpen == open)
        {
            return;
        }

        _menuOpen = open;
        CloseDialog();
        Logger.LogInfo($"SaveMaster manager {(open ? "opened" : "closed")}.");

        if (open)
        {
            _storedCursorVisible = Cursor.visible;
            _storedCursorLockMode = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            RefreshSaves(force: true);
        }
        else
        {
            Cursor.visible = _storedCursorVisible;
            Cursor.lockState = _storedCursorLockMode;
        }
    }

    /// <summary>
    /// Runs once per GUI event as the main window's callback; all layout here is relative to the
    /// window.
    /// </summary>
    private void DrawManagerWindow(int windowId)
    {
        EnsureStyles();

        GUILayout.Space(6f);
        DrawCurrentSaveHeader();

        // Only a banner: the buttons stay clickable, and each operation repeats the CanManageSaves
        // check and reports a status when it refuses.
        if (!CanManageSaves())
        {
            DrawWarning("Save operations are host/singleplayer only.");
        }

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("New Checkpoint Save", GUILayout.Height(30f)))
        {
            // Prefills the dialog with the current save's display name plus the current hour and
            // minute.
            _newSaveName = BuildDefaultTeamName();
            _dialogMode = DialogMode.NewSave;
        }

        if (GUILayout.Button("Refresh", GUILayout.Height(30f)))
        {
            RefreshSaves(force: true);
        }

        GUILayout.FlexibleSpace();
        if (GUILayout.Button($"Close [{_menuKey!.Value} / ESC]", GUILayout.Width(190f), GUILayout.Height(30f)))
        {
            SetMenuOpen(false);
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);
        // While an async refresh is in progress the old rows stay in _saveEntries, but the loading
        // label is shown instead of them.
        if (_loadingSaves)
        {
            GUILayout.Label("Loading saves...", SaveMasterStyles.CenterLabel);
        }
        else if (_saveEntries.Count == 0)
        {
            GUILayout.Label("No save files found.", SaveMasterStyles.CenterLabel);
        }
        else
        {
            GUILayout.Label($"Available Saves ({_saveEntries.Count})", SaveMasterStyles.Subtitle);
            _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, GUILayout.Height(445f));
            foreach (var entry in _saveEntries)
            {
                DrawSaveEntry(entry);
            }
            GUILayout.EndScrollView();
        }

        // The same status also appears inside the window, under the list, for as long as the toast
        // is live.
        if (!string.IsNullOrWhiteSpace(_statusMessage) && Time.unscaledTime < _statusMessageUntil)
        {
            GUILayout.Space(4f);
            GUILayout.Label(_statusMessage, SaveMasterStyles.StatusLabel);
        }

        // Only the top 24-pixel title strip acts as the drag handle, so clicks on the list and
        // buttons are not taken as drags.
        GUI.DragWindow(new Rect(0f, 0f, WindowWidth, 24f));
    }

    private void DrawCurrentSaveHeader()
    {
        string currentSaveName = GetCurrentSaveDisplayName();
        string header = string.IsNullOrWhiteSpace(currentSaveName)
            ? "Current Save: none"
            : "Current Save: " + currentSaveName;

        // GUI.color is tinted only for the box and restored before the label, so later controls
        // are not tinted.
        Rect headerRect = GUILayoutUtility.GetRect(WindowWidth - 22f, 36f);
        Color previousColor = GUI.color;
        GUI.color = new Color(0.05f, 0.32f, 0.08f, 0.86f);
        GUI.Box(headerRect, GUIContent.none);
        GUI.color = previousColor;
        GUI.Label(new Rect(headerRect.x + 12f, headerRect.y + 8f, headerRect.width - 24f, 22f), header, SaveMasterStyles.HeaderLabel);
    }

    private void DrawWarning(string message)
    {
        Rect warningRect = GUILayoutUtility.GetRect(WindowWidth - 22f, 30f);
        Color previousColor = GUI.color;
        GUI.color = new Color(0.42f, 0.18f, 0.02f, 0.86f);
        GUI.Box(warningRect, GUIContent.none);
        GUI.color = previousColor;
        GUI.Label(new Rect(warningRect.x + 10f, warningRect.y + 6f, warningRect.width - 20f, 20f), message, SaveMasterStyles.HeaderLabel);
    }

    private void DrawSaveEntry(SaveEntry entry)
    {
        // The current save is matched by an ordinal, case-sensitive file-name comparison and gets
        // the highlighted box style.
        GUILayout.BeginVertical(string.Equals(entry.FileName, GetCurrentSaveName(), StringComparison.Ordinal) ? SaveMasterStyles.CurrentSaveBox : GUI.skin.box);
        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical(GUILayout.Width(545f));
        GUILayout.Label(entry.DisplayName, SaveMasterStyles.SaveTitle);
        GUILayout.Label($"{entry.FileName}  |  {entry.DateText}", SaveMasterStyles.SmallLabel);
        GUILayout.Space(4f);
        GUILayout.Label($"Level: {entry.LevelText}     Money: {entry.CurrencyText}     Time: {FormatTime(entry.TimePlayedSeconds)}", SaveMasterStyles.RowLabel);
        GUILayout.Label($"Total Haul: {entry.TotalHaulText}     Backups: {entry.BackupCount}", SaveMasterStyles.RowLabel);
        GUILayout.Label($"Players: {entry.PlayerNamesText}", SaveMasterStyles.RowLabel);
        if (!entry.IsValid)
        {
            GUILayout.Label("Main save file is missing or unreadable; backups may still exist.", SaveMasterStyles.WarningLabel);
        }
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUILayout.Width(245f));
        GUILayout.BeginHorizontal();
        // Load needs a readable main file; Prev and Start need at least one backup.
        // PrepareRestorePoint takes the first backup in the list as the latest and the last one as
        // the oldest.
        DrawEntryButton("Load", () => ConfirmLoad(entry, RestorePoint.Current), enabled: entry.IsValid);
        DrawEntryButton("Prev", () => ConfirmLoad(entry, RestorePoint.LatestBackup), enabled: entry.BackupCount > 0);
        DrawEntryButton("Start", () => ConfirmLoad(entry, RestorePoint.OldestBackup), enabled: entry.BackupCount > 0);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // Clone acts at once, with no confirmation dialog; Rename and Delete only open a dialog
        // bound to this row.
        DrawEntryButton("Clone", () => CloneExistingSave(entry));
        DrawEntryButton("Rename", () =>
        {
            _dialogSave = entry;
            _renameSaveName = entry.DisplayName;
            _dialogMode = DialogMode.Rename;
        });
        DrawEntryButton("Delete", () =>
        {
            _dialogSave = entry;
            _dialogMode = DialogMode.Delete;
        }, SaveMasterStyles.DeleteButton);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// The button is disabled when either the surrounding GUI.enabled or this button's flag is
    /// false, and the previous GUI.enabled is restored afterwards so the next control is
    /// unaffected. onClick runs inside the GUI event.
    /// </summary>
    private static void DrawEntryButton(string label, Action onClick, GUIStyle? style = null, bool enabled = true)
    {
        bool previous = GUI.enabled;
        GUI.enabled = previous && enabled;
        if (GUILayout.Button(label, style ?? GUI.skin.button, GUILayout.Height(28f)))
        {
            onClick();
        }
        GUI.enabled = previous;
    }

    /// <summary>
    /// Centres a 470 by 230 window on screen. For example, on a 1920 by 1080 screen it sits at
    /// (725, 425). Nothing is drawn unless the menu is open and a dialog mode is set.
    /// </summary>
    private void DrawDialog()
    {
        if (!_menuOpen || _dialogMode == DialogMode.None)
        {
            return;
        }

        var rect = new Rect((Screen.width - 470f) / 2f, (Screen.height - 230f) / 2f, 470f, 230f);
        var title = _dialogMode switch
        {
            DialogMode.NewSave => "New Save",
            DialogMode.Rename => "Rename Save",
            DialogMode.Delete => "Delete Save",
            DialogMode.Load => "Load Save",
            _ => PluginName
        };

        // The offset gives the dialog a window id distinct from the main window's GetInstanceID
        // id, so IMGUI tracks the two windows separately.
        GUI.Window(GetInstanceID() + 7141, rect, DrawDialogWindow, title);
    }

    private void DrawDialogWindow(int windowId)
    {
        EnsureStyles();

        GUILayout.Space(12f);

        switch (_dialogMode)
        {
            case DialogMode.NewSave:
                DrawNewSaveDialog();
                break;
            case DialogMode.Rename:
                DrawRenameDialog();
                break;
            case DialogMode.Delete:
                DrawDeleteDialog();
                break;
            case DialogMode.Load:
                DrawLoadDialog();
                break;
        }

        GUI.DragWindow(new Rect(0f, 0f, 470f, 24f));
    }

    private void DrawNewSaveDialog()
    {
        GUILayout.Label("Create a new save from the current checkpoint.", SaveMasterStyles.RowLabel);
        GUILayout.Space(8f);
        GUILayout.Label("Save name", SaveMasterStyles.SmallLabel);
        // The named control is focused again on every GUI event, so keyboard input keeps going to
        // the name field while the dialog is up. The 40-character limit matches
        // SanitizeDisplayName's cap.
        GUI.SetNextControlName("SaveMasterNewSaveName");
        _newSaveName = GUILayout.TextField(_newSaveName, 40, GUILayout.Height(30f));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Create", GUILayout.Height(36f)))
        {
            // The dialog closes whether creation succeeds or not; the outcome is reported through
            // PublishStatus.
            CreateSnapshotFromCurrent(_newSaveName);
            CloseDialog();
        }
        if (GUILayout.Button("Cancel", GUILayout.Height(36f)))
        {
            CloseDialog();
        }
        GUILayout.EndHorizontal();
        GUI.FocusControl("SaveMasterNewSaveName");
    }

    private void DrawRenameDialog()
    {
        if (_dialogSave == null)
        {
            CloseDialog();
            return;
        }

        GUILayout.Label($"Renaming: {_dialogSave.FileName}", SaveMasterStyles.RowLabel);
        GUILayout.Space(8f);
        GUILayout.Label("New display name", SaveMasterStyles.SmallLabel);
        GUI.SetNextControlName("SaveMasterRenameName");
        _renameSaveName = GUILayout.TextField(_renameSaveName, 40, GUILayout.Height(30f));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Rename", GUILayout.Height(36f)))
        {
            // Only the stored team name changes; the save's folder and file names stay the same.
            RenameSave(_dialogSave.FileName, _renameSaveName);
            CloseDialog();
        }
        if (GUILayout.Button("Cancel", GUILayout.Height(36f)))
        {
            CloseDialog();
        }
        GUILayout.EndHorizontal();
        GUI.FocusControl("SaveMasterRenameName");
    }

    private void DrawDeleteDialog()
    {
        if (_dialogSave == null)
        {
            CloseDialog();
            return;
        }

        GUILayout.Label("Delete this save permanently?", SaveMasterStyles.RowLabel);
        GUILayout.Space(8f);
        GUILayout.Label(_dialogSave.FileName, SaveMasterStyles.SaveTitle);
        GUILayout.Label("This removes the whole save folder, including backups.", SaveMasterStyles.WarningLabel);
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Delete Forever", SaveMasterStyles.DeleteButton, GUILayout.Height(36f)))
        {
            DeleteSave(_dialogSave.FileName);
            CloseDialog();
        }
        if (GUILayout.Button("Cancel", GUILayout.Height(36f)))
        {
            CloseDialog();
        }
        GUILayout.EndHorizontal();
    }

    private void DrawLoadDialog()
    {
        if (_dialogSave == null)
        {
            CloseDialog();
            return;
        }

        GUILayout.Label("Load this save now?", SaveMasterStyles.RowLabel);
        GUILayout.Space(8f);
        GUILayout.Label(_dialogSave.FileName, SaveMasterStyles.SaveTitle);
        GUILayout.Label(GetRestorePointDescription(_dialogRestorePoint), SaveMasterStyles.WarningLabel);
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Load", GUILayout.Height(36f)))
        {
            // The coroutine's arguments are evaluated before CloseDialog clears _dialogSave, so
            // the load still receives the chosen entry and restore point.
            StartCoroutine(LoadSaveRoutine(_dialogSave, _dialogRestorePoint));
            CloseDialog();
        }
        if (GUILayout.Button("Cancel", GUILayout.Height(36f)))
        {
            CloseDialog();
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Opens the load confirmation instead of loading directly; the actual load starts from
    /// DrawLoadDialog.
    /// </summary>
    private void ConfirmLoad(SaveEntry entry, RestorePoint restorePoint)
    {
        _dialogSave = entry;
        _dialogRestorePoint = restorePoint;
        _dialogMode = DialogMode.Load;
    }

    private void CloseDialog()
    {
        _dialogMode = DialogMode.None;
        _dialogSave = null;
        _dialogRestorePoint = RestorePoint.Current;
    }

    /// <summary>
    /// Always loads the current restore point of the current save. It uses the cached row when one
    /// exists and otherwise builds one from disk, so it works even if the manager was never opened.
    /// The host or singleplayer check happens inside LoadSaveRoutine.
    /// </summary>
    private void QuickLoadCurrentSave()
    {
        if (_operationRunning)
        {
            PublishStatus("Save operation already running.");
            return;
        }

        string currentSave = GetCurrentSaveName();
        if (string.IsNullOrWhiteSpace(currentSave))
        {
            PublishStatus("No current save to load.");
            return;
        }

        // For example, if the cached list has no row for the current file name, BuildEntryForSave
        // marks it valid only when saves/NAME/NAME.es3 exists.
        SaveEntry entry = _saveEntries.FirstOrDefault(save => save.FileName == currentSave) ?? BuildEntryForSave(currentSave);
        if (!entry.IsValid)
        {
            PublishStatus("Current save is not valid: " + currentSave);
            return;
        }

        StartCoroutine(LoadSaveRoutine(entry, RestorePoint.Current));
    }

    /// <summary>
    /// The steps run in this order: refuse overlapping or non-host loads, then set the busy flag,
    /// restore a backup if one was asked for, list the backups, clear the run-failure flags, and
    /// start a hosted or singleplayer game on the save. After a realtime wait it reloads the save
    /// into StatsManager and closes the menu. A failed restore clears the flag and stops before any
    /// game call.
    /// </summary>
    private IEnumerator LoadSaveRoutine(SaveEntry entry, RestorePoint restorePoint)
    {
        if (_operationRunning)
        {
            PublishStatus("Save operation already running.");
            yield break;
        }

        if (!CanManageSaves())
        {
            PublishStatus("Save loading is host/singleplayer only.");
            yield break;
        }

        _operationRunning = true;
        PublishStatus($"Loading {entry.FileName}...");

        if (!PrepareRestorePoint(entry, restorePoint))
        {
            _operationRunning = false;
            yield break;
        }

        // Backups are listed after PrepareRestorePoint, so the list passed to the game reflects
        // the folder as it is after any restore.
        List<string> backups = GetBackups(entry.FileName);
        ClearRunFailureFlags();

        if (IsMultiplayer())
        {
            SemiFunc.MenuActionHostGame(entry.FileName, backups);
        }
        else
        {
            SemiFunc.MenuActionSingleplayerGame(entry.FileName, backups);
        }

        // Realtime waiting is not affected by Time.timeScale, so the delay is 1.2 real seconds
        // even if the game is paused or slowed.
        yield return new WaitForSecondsRealtime(1.2f);
        TryReloadInMemory(entry.FileName);
        _operationRunning = false;
        SetMenuOpen(false);
        PublishStatus($"Loaded {entry.FileName}.");
    }

    /// <summary>
    /// Returns true at once for Current without touching files. For a backup point it picks the
    /// first or last entry of entry.Backups and copies it over the main file. An empty list or a
    /// copy failure reports a status and returns false.
    /// </summary>
    private bool PrepareRestorePoint(SaveEntry entry, RestorePoint restorePoint)
    {
        if (restorePoint == RestorePoint.Current)
        {
            return true;
        }

        string backupName = restorePoint == RestorePoint.LatestBackup
            ? entry.Backups.FirstOrDefault() ?? string.Empty
            : entry.Backups.LastOrDefault() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(backupName))
        {
            PublishStatus("No backup exists for that restore point.");
            return false;
        }

        try
        {
            RestoreBackupToMain(entry.FileName, backupName);
            PublishStatus($"Restored {backupName} before loading.");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not restore backup {backupName}: {ex}");
            PublishStatus("Could not restore " + backupName + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Does nothing while a refresh is running or before StatsManager exists. Unforced calls within
    /// 0.5 unscaled seconds of the last one are dropped; forced calls skip that check.
    /// </summary>
    private void RefreshSaves(bool force = false)
    {
        if (_loadingSaves || StatsManager.instance == null)
        {
            return;
        }

        if (!force && Time.unscaledTime - _lastRefreshTime < RefreshCooldown)
        {
            return;
        }

        _lastRefreshTime = Time.unscaledTime;
        RefreshSavesAsync();
    }

    /// <summary>
    /// Errors from the folder scan or from building rows are caught and reported here, and
    /// _loadingSaves is reset in finally. The list is cleared only after the await completes, so a
    /// failed scan before that point leaves the previous rows in place.
    /// </summary>
    private async void RefreshSavesAsync()
    {
        StatsManager? stats = StatsManager.instance;
        if (stats == null)
        {
            return;
        }

        _loadingSaves = true;
        try
        {
            List<StatsManager.SaveFolder> folders = await stats.SaveFileGetAllAsync();
            _saveEntries.Clear();
            foreach (StatsManager.SaveFolder folder in folders)
            {
                _saveEntries.Add(BuildEntry(folder));
            }

            Logger.LogDebug($"Loaded {_saveEntries.Count} save entries.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not refresh saves: {ex}");
            PublishStatus("Could not refresh saves: " + ex.Message);
        }
        finally
        {
            _loadingSaves = false;
        }
    }

    /// <summary>
    /// The backup names are copied into a new list, and a null backups array becomes an empty list.
    /// </summary>
    private SaveEntry BuildEntry(StatsManager.SaveFolder folder)
    {
        SaveEntry entry = new(folder.name)
        {
            Backups = folder.backups != null ? [.. folder.backups] : [],
            IsValid = folder.isValid
        };

        FillEntryDetails(entry);
        return entry;
    }

    /// <summary>
    /// Validity here only means the main .es3 file exists on disk; FillEntryDetails can still clear
    /// it if reading details throws.
    /// </summary>
    private SaveEntry BuildEntryForSave(string fileName)
    {
        SaveEntry entry = new(fileName)
        {
            IsValid = File.Exists(GetMainSavePath(fileName)),
            Backups = GetBackups(fileName)
        };

        FillEntryDetails(entry);
        return entry;
    }

    /// <summary>
    /// Reads each display field through StatsManager's per-file getters, with fallbacks: the team
    /// name falls back to the file name, the date to "Unknown date" and the level to "0". Money
    /// goes through FormatMoney. When StatsManager is missing the entry keeps whatever its
    /// constructor set.
    /// </summary>
    private void FillEntryDetails(SaveEntry entry)
    {
        StatsManager? stats = StatsManager.instance;
        if (stats == null)
        {
            return;
        }

        // If any detail read throws, every text field is replaced with a placeholder, so the row
        // still renders, and the entry is not valid, so a load falls back to a backup.
        try
        {
            entry.DisplayName = FirstNonEmpty(stats.SaveFileGetTeamName(entry.FileName), entry.FileName);
            entry.DateText = FirstNonEmpty(stats.SaveFileGetDateAndTime(entry.FileName), "Unknown date");
            entry.LevelText = FirstNonEmpty(stats.SaveFileGetRunLevel(entry.FileName), "0");
            entry.CurrencyText = FormatMoney(stats.SaveFileGetRunCurrency(entry.FileName));
            entry.TotalHaulText = FormatMoney(stats.SaveFileGetTotalHaul(entry.FileName));
            entry.TimePlayedSeconds = stats.SaveFileGetTimePlayed(entry.FileName);
            // A null player-name list from the game becomes an empty one.
            entry.PlayerNames = stats.SaveFileGetPlayerNames(entry.FileName) ?? [];
        }
        catch (Exception ex)
        {
            Logger.LogDebug($"Could not read save details for {entry.FileName}: {ex.Message}");
            entry.IsValid = false;
            entry.DisplayName = entry.FileName + " (unreadable)";
            entry.DateText = "Unknown date";
            entry.LevelText = "?";
            entry.CurrencyText = "?";
            entry.TotalHaulText = "?";
            entry.PlayerNames = [];
        }
    }

    /// <summary>
    /// Checks host rights and the busy flag, then reserves a fresh folder name, fills it with the
    /// current checkpoint, and writes the chosen display name into the main file and every backup
    /// file. Any filesystem or ES3 error is logged and reported instead of propagating into OnGUI.
    /// </summary>
    private void CreateSnapshotFromCurrent(string displayName)
    {
        if (!CanManageSaves())
        {
            PublishStatus("Save creation is host/singleplayer only.");
            return;
        }

        if (_operationRunning)
        {
            PublishStatus("Save operation already running.");
            return;
        }

        string safeDisplayName = SanitizeDisplayName(displayName);
        string destinationSaveName = CreateUniqueSaveFileName();
        string currentSaveName = GetCurrentSaveName();

        try
        {
            // R.E.P.O. stores the newest checkpoint in the current save file.
            // Snapshot that checkpoint when possible so backups included by CopySaveDirectory are preserved.
            if (!string.IsNullOrWhiteSpace(currentSaveName) && Directory.Exists(GetSaveDirectory(currentSaveName)))
            {
                CopySaveDirectory(currentSaveName, destinationSaveName);
            }
            else
            {
                // When no current save folder exists, the game's own SaveGame writes the new file
                // under the reserved name instead.
                StatsManager.instance.SaveGame(destinationSaveName);
            }

            // Copied files still carry the source save's team name, so the name is rewritten after
            // copying.
            RenameStoredSave(destinationSaveName, safeDisplayName, updateAllBackups: true);
            RefreshSaves(force: true);
            PublishStatus($"Created save {destinationSaveName}.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not create save snapshot: {ex}");
            PublishStatus("Could not create save: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the whole folder, backups included, under a new timestamped name and gives it the
    /// source's display name with " Copy" appended.
    /// </summary>
    private void CloneExistingSave(SaveEntry entry)
    {
        if (!CanManageSaves())
        {
            PublishStatus("Save cloning is host/singleplayer only.");
            return;
        }

        string destinationSaveName = CreateUniqueSaveFileName();
        try
        {
            CopySaveDirectory(entry.FileName, destinationSaveName);
            RenameStoredSave(destinationSaveName, entry.DisplayName + " Copy", updateAllBackups: true);
            RefreshSaves(force: true);
            PublishStatus($"Cloned {entry.FileName}.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not clone save {entry.FileName}: {ex}");
            PublishStatus("Could not clone save: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the sanitised name into the main file and all backups. If the save is the one
    /// currently loaded, it also updates StatsManager's in-memory team name fields, so the running
    /// session matches the files.
    /// </summary>
    private void RenameSave(string fileName, string displayName)
    {
        if (!CanManageSaves())
        {
            PublishStatus("Save renaming is host/singleplayer only.");
            return;
        }

        string safeDisplayName = SanitizeDisplayName(displayName);

        try
        {
            RenameStoredSave(fileName, safeDisplayName, updateAllBackups: true);

            if (string.Equals(GetCurrentSaveName(), fileName, StringComparison.Ordinal))
            {
                TeamNameField?.SetValue(StatsManager.instance, safeDisplayName);
                TeamNameChangedField?.SetValue(StatsManager.instance, !IsDefaultTeamName(safeDisplayName));
            }

            RefreshSaves(force: true);
            PublishStatus($"Renamed {fileName}.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not rename save {fileName}: {ex}");
            PublishStatus("Could not rename save: " + ex.Message);
        }
    }

    /// <summary>
    /// Host rights and the AllowManagerDeletes setting are both required. The bypass flag is
    /// cleared in finally, so a throwing SaveFileDelete cannot leave later vanilla deletes
    /// unblocked.
    /// </summary>
    private void DeleteSave(string fileName)
    {
        if (!CanManageSaves())
        {
            PublishStatus("Save deletion is host/singleplayer only.");
            return;
        }

        if (!_allowManagerDeletes!.Value)
        {
            PublishStatus("Manager deletes are disabled in config.");
            return;
        }

        try
        {
            ManagedDeleteInProgress = true;
            StatsManager.instance.SaveFileDelete(fileName);
            RefreshSaves(force: true);
            PublishStatus($"Deleted {fileName}.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not delete save {fileName}: {ex}");
            PublishStatus("Could not delete save: " + ex.Message);
        }
        finally
        {
            ManagedDeleteInProgress = false;
        }
    }

    /// <summary>
    /// Returns true to tell the caller to skip the deletion. That happens when PreventGameDeletes
    /// is on and the manager is not the one deleting. The list is refreshed so the rows still match
    /// the disk.
    /// </summary>
    internal bool ShouldBlockVanillaDelete(string? saveFileName)
    {
        if (_preventGameDeletes!.Value && !ManagedDeleteInProgress)
        {
            PublishStatus("Blocked game delete: " + saveFileName);
            Logger.LogInfo($"Blocked vanilla save deletion for {saveFileName}.");
            RefreshSaves(force: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only after it has started a load coroutine; every false return leaves the
    /// normal failure flow to the caller. Auto-load requires the setting to be on, no operation
    /// running, a Normal level change, host rights, not the tutorial, arena or menu level, and a
    /// current save name.
    /// </summary>
    internal bool TryAutoLoadCheckpointOnLevelFailure(RunManager.ChangeLevelType changeLevelType)
    {
        if (!_autoLoadCheckpointOnDeath!.Value || _operationRunning)
        {
            return false;
        }

        if (changeLevelType != RunManager.ChangeLevelType.Normal || !CanManageSaves())
        {
            return false;
        }

        if (SafeGameCheck(SemiFunc.RunIsTutorial) || SafeGameCheck(SemiFunc.RunIsArena) || SafeGameCheck(SemiFunc.MenuLevel))
        {
            return false;
        }

        string currentSaveName = GetCurrentSaveName();
        if (string.IsNullOrWhiteSpace(currentSaveName))
        {
            return false;
        }

        SaveEntry entry = BuildEntryForSave(currentSaveName);
        // A readable main file loads as is. Otherwise the newest backup is restored first, and
        // with no main file and no backups there is nothing to load.
        RestorePoint restorePoint = entry.IsValid ? RestorePoint.Current : RestorePoint.LatestBackup;
        if (!entry.IsValid && entry.BackupCount == 0)
        {
            return false;
        }

        PublishStatus($"Death detected; loading checkpoint {currentSaveName}.");
        StartCoroutine(LoadSaveRoutine(entry, restorePoint));
        return true;
    }

    internal void LogInfo(string message)
    {
        Logger.LogInfo(message);
    }

    /// <summary>
    /// Writes 0 into the given save menu's maxSaveFiles field. A null menu or a failed write
    /// changes nothing, and failures are only logged at debug level.
    /// </summary>
    internal static void EnsureVanillaSaveMenuCanCreateSaves(MenuPageSaves? menuPageSaves)
    {
        if (menuPageSaves == null)
        {
            return;
        }

        try
        {
            MenuPageSavesMaxSaveFilesField?.SetValue(menuPageSaves, 0);
            Instance?.Logger.LogDebug("Disabled vanilla save slot cap for the save menu.");
        }
        catch (Exception ex)
        {
            Instance?.Logger.LogDebug($"Could not adjust save slot cap: {ex.Message}");
        }
    }

    /// <summary>
    /// Refuses a missing source or an existing destination before writing anything. It then
    /// recreates the source's subdirectory tree and copies each file with overwrite off, renaming
    /// files that carry the source prefix. For example, SRC/SRC_BACKUP1.es3 becomes
    /// DST/DST_BACKUP1.es3.
    /// </summary>
    private static void CopySaveDirectory(string sourceSaveName, string destinationSaveName)
    {
        string sourceDirectory = GetSaveDirectory(sourceSaveName);
        string destinationDirectory = GetSaveDirectory(destinationSaveName);

        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException(sourceDirectory);
        }

        if (Directory.Exists(destinationDirectory))
        {
            throw new IOException("Destination save already exists: " + destinationSaveName);
        }

        Directory.CreateDirectory(destinationDirectory);

        foreach (string directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // The relative path is the part after the source directory prefix, with leading
            // separators trimmed so Path.Combine does not treat it as rooted.
            string relative = directory.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
        }

        foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relativeFile = file.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string? relativeDirectory = Path.GetDirectoryName(relativeFile);
            string fileName = Path.GetFileName(relativeFile);
            string renamedFileName = RenameSaveFile(fileName, sourceSaveName, destinationSaveName);
            string destinationFile = Path.Combine(destinationDirectory, relativeDirectory ?? string.Empty, renamedFileName);
            File.Copy(file, destinationFile, overwrite: false);
        }
    }

    /// <summary>
    /// Only .es3 files whose names start with the source save name, compared case-insensitively,
    /// get the prefix swapped; other files keep their names. For example, with source A and
    /// destination B, A_BACKUP2.es3 becomes B_BACKUP2.es3, while notes.txt is unchanged.
    /// </summary>
    private static string RenameSaveFile(string fileName, string sourceSaveName, string destinationSaveName)
    {
        if (!fileName.EndsWith(".es3", StringComparison.OrdinalIgnoreCase) ||
            !fileName.StartsWith(sourceSaveName, StringComparison.OrdinalIgnoreCase))
        {
            return fileName;
        }

        return destinationSaveName + fileName.Substring(sourceSaveName.Length);
    }

    /// <summary>
    /// Before the backup overwrites the main file, the existing main file is copied to a
    /// timestamped _SAVEMASTER_ file beside it. If that copy name already exists within the same
    /// second, File.Copy throws and the main file is left untouched.
    /// </summary>
    private static void RestoreBackupToMain(string saveFileName, string backupName)
    {
        string mainPath = GetMainSavePath(saveFileName);
        string backupPath = Path.Combine(GetSaveDirectory(saveFileName), backupName + ".es3");

        if (!File.Exists(backupPath))
        {
            throw new FileNotFoundException("Backup file not found.", backupPath);
        }

        if (File.Exists(mainPath))
        {
            string safetyName = $"{saveFileName}_SAVEMASTER_{DateTime.Now:yyyyMMdd_HHmmss}.es3";
            string safetyPath = Path.Combine(GetSaveDirectory(saveFileName), safetyName);
            File.Copy(mainPath, safetyPath, overwrite: false);
        }

        File.Copy(backupPath, mainPath, overwrite: true);
    }

    /// <summary>
    /// Updates the main file and, when asked, every top-level file matching NAME_BACKUP*.es3.
    /// Distinct drops duplicate paths, and paths that no longer exist are skipped. A missing save
    /// folder throws before anything is written.
    /// </summary>
    private static void RenameStoredSave(string saveFileName, string displayName, bool updateAllBackups)
    {
        string saveDirectory = GetSaveDirectory(saveFileName);
        if (!Directory.Exists(saveDirectory))
        {
            throw new DirectoryNotFoundException(saveDirectory);
        }

        List<string> pathsToUpdate = [GetMainSavePath(saveFileName)];
        if (updateAllBackups)
        {
            pathsToUpdate.AddRange(Directory.GetFiles(saveDirectory, saveFileName + "_BACKUP*.es3", SearchOption.TopDirectoryOnly));
        }

        foreach (string path in pathsToUpdate.Distinct())
        {
            if (File.Exists(path))
            {
                WriteTeamName(path, displayName);
            }
        }
    }

    /// <summary>
    /// Opens the file with AES and the password from StatsManager. teamNameChanged is written as
    /// false only when the name is exactly "R.E.P.O.".
    /// </summary>
    private static void WriteTeamName(string savePath, string displayName)
    {
        string savePassword = GetSavePassword();
        ES3Settings settings = new(savePath, ES3.EncryptionType.AES, savePassword);
        ES3.Save("teamName", displayName, settings);
        ES3.Save("teamNameChanged", !IsDefaultTeamName(displayName), settings);
    }

    /// <summary>
    /// Yields an empty list when StatsManager is missing or the game call throws, so callers never
    /// receive null.
    /// </summary>
    private static List<string> GetBackups(string saveFileName)
    {
        try
        {
            return StatsManager.instance != null ? StatsManager.instance.SaveFileGetBackups(saveFileName, SavesRoot) : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// A failed reload is only logged at debug level, so the load routine still finishes and clears
    /// its busy flag.
    /// </summary>
    private void TryReloadInMemory(string saveFileName)
    {
        try
        {
            StatsManager.instance.LoadGame(saveFileName);
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Could not reload save in memory: " + ex.Message);
        }
    }

    /// <summary>
    /// Resets the RunManager's all-players-dead, level-failed and game-over fields, so a load
    /// started after a death does not begin with those flags still set. Each write is skipped when
    /// its field handle was not found.
    /// </summary>
    private static void ClearRunFailureFlags()
    {
        RunManager? runManager = RunManager.instance;
        if (runManager == null)
        {
            return;
        }

        SetFieldValue(RunManagerAllPlayersDeadField, runManager, false);
        SetFieldValue(RunManagerLevelFailedField, runManager, false);
        SetFieldValue(RunManagerGameOverField, runManager, false);
    }

    /// <summary>
    /// Names follow REPO_SAVE_ plus a second-resolution local timestamp. If that folder already
    /// exists, _2, _3 and so on are appended until an unused folder name is found.
    /// </summary>
    private static string CreateUniqueSaveFileName(string suffixToken = "")
    {
        string baseName = $"REPO_SAVE_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}{suffixToken}";
        string candidate = baseName;
        int index = 2;

        while (Directory.Exists(GetSaveDirectory(candidate)))
        {
            candidate = $"{baseName}_{index}";
            index++;
        }

        return candidate;
    }

    /// <summary>
    /// Prefers the cached row's display name, then the name read from the game, then the plugin
    /// name, and appends the local hour and minute.
    /// </summary>
    private string BuildDefaultTeamName()
    {
        string current = GetCurrentSaveName();
        SaveEntry? currentEntry = _saveEntries.FirstOrDefault(save => save.FileName == current);
        string baseName = currentEntry?.DisplayName ?? FirstNonEmpty(GetCurrentSaveDisplayName(), PluginName);
        return $"{baseName} {DateTime.Now:HH:mm}";
    }

    /// <summary>
    /// Returns an empty string when no save is current. Otherwise it tries a non-blank cached
    /// display name, then the team name read from the game, and finally the file name itself.
    /// </summary>
    private string GetCurrentSaveDisplayName()
    {
        string currentSaveName = GetCurrentSaveName();
        if (string.IsNullOrWhiteSpace(currentSaveName))
        {
            return string.Empty;
        }

        SaveEntry? currentEntry = _saveEntries.FirstOrDefault(save => string.Equals(save.FileName, currentSaveName, StringComparison.Ordinal));
        if (currentEntry != null && !string.IsNullOrWhiteSpace(currentEntry.DisplayName))
        {
            return currentEntry.DisplayName;
        }

        StatsManager? stats = StatsManager.instance;
        if (stats == null)
        {
            return currentSaveName;
        }

        try
        {
            return FirstNonEmpty(stats.SaveFileGetTeamName(currentSaveName), currentSaveName);
        }
        catch
        {
            return currentSaveName;
        }
    }

    /// <summary>
    /// Trims the name, replaces an empty result with the default team name, and truncates to 40
    /// characters; for example, a 45-character name keeps its first 40.
    /// </summary>
    private static string SanitizeDisplayName(string? displayName)
    {
        string trimmed = (displayName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return "R.E.P.O.";
        }

        return trimmed.Length <= 40 ? trimmed : trimmed.Substring(0, 40);
    }

    /// <summary>
    /// Reads StatsManager's current save field by reflection; a missing field, missing instance or
    /// read failure yields an empty string.
    /// </summary>
    private static string GetCurrentSaveName()
    {
        try
        {
            return SaveFileCurrentField?.GetValue(StatsManager.instance) as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string GetSavePassword()
    {
        try
        {
            return Es3PasswordField?.GetValue(StatsManager.instance) as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Save folders live under Unity's persistent data path in a saves subfolder, one folder per
    /// save name.
    /// </summary>
    private static string SavesRoot => Path.Combine(Application.persistentDataPath, "saves");

    private static string GetSaveDirectory(string saveFileName)
    {
        return Path.Combine(SavesRoot, saveFileName);
    }

    /// <summary>
    /// The main file shares the folder's name, for example saves/NAME/NAME.es3.
    /// </summary>
    private static string GetMainSavePath(string saveFileName)
    {
        return Path.Combine(GetSaveDirectory(saveFileName), saveFileName + ".es3");
    }

    /// <summary>
    /// Whitespace-only values count as empty and take the fallback.
    /// </summary>
    private static string FirstNonEmpty(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value!;
    }

    /// <summary>
    /// Parses an invariant integer and abbreviates it with one optional decimal: 1500 gives 1.5k,
    /// 2000000 gives 2m and 999 stays 999. The decimal separator follows the current culture.
    /// Non-numeric text passes through unchanged, and null or blank input becomes "0".
    /// </summary>
    private static string FormatMoney(string? rawValue)
    {
        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return FirstNonEmpty(rawValue, "0");
        }

        if (value >= 1_000_000)
        {
            return $"{value / 1_000_000f:0.#}m";
        }

        if (value >= 1_000)
        {
            return $"{value / 1_000f:0.#}k";
        }

        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to whole minutes and clamps negatives to zero. For example, 3725 seconds is 62.08
    /// minutes, which rounds to 62 and shows as "1h 2m"; 20 seconds rounds to 0 and shows as "0m".
    /// </summary>
    private static string FormatTime(float seconds)
    {
        int totalMinutes = Mathf.Max(0, Mathf.RoundToInt(seconds / 60f));
        int hours = totalMinutes / 60;
        int minutes = totalMinutes % 60;
        return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
    }

    private static string GetRestorePointDescription(RestorePoint restorePoint)
    {
        return restorePoint switch
        {
            RestorePoint.Current => "Loads the latest saved state.",
            RestorePoint.LatestBackup => "Restores the newest backup first, then loads it. SaveMaster keeps the current file as a safety copy.",
            RestorePoint.OldestBackup => "Restores the oldest backup first, useful for returning to the start of a saved map. SaveMaster keeps the current file as a safety copy.",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Requires StatsManager and the game's master-client-or-singleplayer check; if that check
    /// throws, SafeGameCheck turns it into false and the operation is refused.
    /// </summary>
    private bool CanManageSaves()
    {
        return StatsManager.instance != null && SafeGameCheck(SemiFunc.IsMasterClientOrSingleplayer);
    }

    private static bool IsMultiplayer()
    {
        return SafeGameCheck(SemiFunc.IsMultiplayer);
    }

    private static bool NoTextInputActive()
    {
        return HotkeyInput.NoTextInputActive(SemiFunc.NoTextInputsActive);
    }

    /// <summary>
    /// Any exception from the game check is swallowed and counts as false, so callers treat an
    /// unavailable check as the condition not holding.
    /// </summary>
    private static bool SafeGameCheck(Func<bool> check)
    {
        try
        {
            return check();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the fallback when the handle or target is null, when the read throws, or when the
    /// stored value is not of type T.
    /// </summary>
    private static T GetFieldValue<T>(FieldInfo? field, object? instance, T fallback)
    {
        if (field == null || instance == null)
        {
            return fallback;
        }

        try
        {
            return field.GetValue(instance) is T value ? value : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Does nothing when the field handle or target object is null.
    /// </summary>
    private static void SetFieldValue<T>(FieldInfo? field, object? instance, T value)
    {
        if (field == null || instance == null)
        {
            return;
        }

        try
        {
            field.SetValue(instance, value);
        }
        catch
        {
            // Ignore runtime fields that may not exist in every build.
        }
    }

    /// <summary>
    /// The comparison is ordinal and exact, so "r.e.p.o." or a padded "R.E.P.O. " does not count as
    /// the default.
    /// </summary>
    private static bool IsDefaultTeamName(string displayName)
    {
        return string.Equals(displayName, "R.E.P.O.", StringComparison.Ordinal);
    }

    /// <summary>
    /// A new message replaces any earlier one and restarts the four-second unscaled timer; every
    /// message is also written to the log.
    /// </summary>
    private void PublishStatus(string message)
    {
        _statusMessage = message;
        _statusMessageUntil = Time.unscaledTime + 4f;
        Logger.LogInfo(message);
    }

    /// <summary>
    /// Draws a dark 42-pixel-high toast near the top of the screen. On a 1920-wide screen it is 560
    /// wide at x = 680; on narrow screens it shrinks to the screen width minus 24 and stays at
    /// least 12 pixels from the left edge.
    /// </summary>
    private void DrawStatusMessage()
    {
        if (Time.unscaledTime >= _statusMessageUntil || string.IsNullOrWhiteSpace(_statusMessage))
        {
            return;
        }

        Rect rect = new(Mathf.Max(12f, (Screen.width - 560f) / 2f), 42f, Mathf.Min(560f, Screen.width - 24f), 42f);
        Color previousColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.72f);
        GUI.Box(rect, GUIContent.none);
        GUI.color = previousColor;
        GUI.Label(rect, _statusMessage, SaveMasterStyles.ToastLabel);
    }

    /// <summary>
    /// Keeps an 8-pixel margin on each edge where the screen allows. For example, an 840-wide
    /// window on a 1280-wide screen can move to at most x = 432. When the screen is narrower than
    /// the window, Max pins x at 8.
    /// </summary>
    private static Rect ClampWindow(Rect rect)
    {
        rect.x = Mathf.Clamp(rect.x, 8f, Mathf.Max(8f, Screen.width - rect.width - 8f));
        rect.y = Mathf.Clamp(rect.y, 8f, Mathf.Max(8f, Screen.height - rect.height - 8f));
        return rect;
    }

    /// <summary>
    /// Called at the start of each window callback so the SaveMasterStyles styles are ready before
    /// any control uses them.
    /// </summary>
    private static void EnsureStyles()
    {
        SaveMasterStyles.Ensure();
    }
}
