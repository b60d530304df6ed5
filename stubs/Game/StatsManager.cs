// Stand-in for the game's save manager: the run held in memory, and the save files under
// <persistentDataPath>/saves/<name>/<name>.es3 with their numbered backups, as the game keeps them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public string saveFileCurrent = string.Empty;
    public string teamName = "R.E.P.O.";
    public bool teamNameChanged;
    public string totallyNormalString = "stand-in save password";
    public int runLevel;
    public int runCurrency;
    public int totalHaul;
    public float timePlayed;
    public List<string> playerNames = [];

    public sealed class SaveFolder
    {
        public string name;
        public List<string> backups;
        public bool isValid;
    }

    private static string SavesRoot => Path.Combine(Application.persistentDataPath, "saves");

    private void Awake() => instance = this;

    /// <summary>The old main file is kept first as the next backup, numbered one higher than the newest (listed first).</summary>
    public void SaveGame(string fileName)
    {
        string path = MainPath(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (File.Exists(path))
        {
            int next = SaveFileGetBackups(fileName, SavesRoot).Select(BackupNumber).FirstOrDefault() + 1;
            File.Move(path, Path.Combine(Path.GetDirectoryName(path), $"{fileName}_BACKUP{next}.es3"));
        }

        ES3Settings settings = Settings(fileName);
        ES3.Save("teamName", teamName, settings);
        ES3.Save("teamNameChanged", teamNameChanged, settings);
        ES3.Save("dateAndTime", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), settings);
        ES3.Save("runLevel", runLevel, settings);
        ES3.Save("runCurrency", runCurrency, settings);
        ES3.Save("totalHaul", totalHaul, settings);
        ES3.Save("timePlayed", timePlayed, settings);
        ES3.Save("playerNames", playerNames, settings);
    }

    public void LoadGame(string fileName)
    {
        ES3Settings settings = Settings(fileName);
        teamName = ES3.Load("teamName", "R.E.P.O.", settings);
        teamNameChanged = ES3.Load("teamNameChanged", false, settings);
        runLevel = ES3.Load("runLevel", 0, settings);
        runCurrency = ES3.Load("runCurrency", 0, settings);
        totalHaul = ES3.Load("totalHaul", 0, settings);
        timePlayed = ES3.Load("timePlayed", 0f, settings);
        playerNames = ES3.Load("playerNames", new List<string>(), settings);
        saveFileCurrent = fileName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        string directory = Path.Combine(SavesRoot, saveFileName);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>Newest first; a folder whose main file is missing or does not read back is not valid.</summary>
    public Task<List<SaveFolder>> SaveFileGetAllAsync() => Task.Run(() => Directory.Exists(SavesRoot)
        ? Directory.GetDirectories(SavesRoot).Select(Path.GetFileName).OrderByDescending(name => File.GetLastWriteTimeUtc(MainPath(name)))
            .Select(name => new SaveFolder { name = name, backups = SaveFileGetBackups(name, SavesRoot), isValid = IsReadable(name) }).ToList()
        : []);

    /// <summary>Newest first, by backup number.</summary>
    public List<string> SaveFileGetBackups(string saveFileName, string savesRoot)
    {
        string directory = Path.Combine(savesRoot, saveFileName);
        return Directory.Exists(directory)
            ? [.. Directory.GetFiles(directory, saveFileName + "_BACKUP*.es3").Select(Path.GetFileNameWithoutExtension).OrderByDescending(BackupNumber)]
            : [];
    }

    public string SaveFileGetTeamName(string fileName) => ES3.Load("teamName", string.Empty, Settings(fileName));
    public string SaveFileGetDateAndTime(string fileName) => ES3.Load("dateAndTime", string.Empty, Settings(fileName));
    public string SaveFileGetRunLevel(string fileName) => ES3.Load("runLevel", 0, Settings(fileName)).ToString();
    public string SaveFileGetRunCurrency(string fileName) => ES3.Load("runCurrency", 0, Settings(fileName)).ToString();
    public string SaveFileGetTotalHaul(string fileName) => ES3.Load("totalHaul", 0, Settings(fileName)).ToString();
    public float SaveFileGetTimePlayed(string fileName) => ES3.Load("timePlayed", 0f, Settings(fileName));
    public List<string> SaveFileGetPlayerNames(string fileName) => ES3.Load("playerNames", new List<string>(), Settings(fileName));

    private static string MainPath(string fileName) => Path.Combine(SavesRoot, fileName, fileName + ".es3");

    private static int BackupNumber(string backupName) => int.TryParse(backupName[(backupName.LastIndexOf("_BACKUP") + 7)..], out int number) ? number : 0;

    private ES3Settings Settings(string fileName) => new(MainPath(fileName), ES3.EncryptionType.AES, totallyNormalString);

    private bool IsReadable(string fileName)
    {
        try
        {
            return File.Exists(MainPath(fileName)) && ES3.Load("teamName", (string)null, Settings(fileName)) != null;
        }
        catch
        {
            return false;
        }
    }
}
