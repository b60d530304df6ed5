// Stand-in for Easy Save 3, the save library compiled into the game: a file of keys and values, kept
// as JSON and AES-encrypted with the password when asked, so a wrong password does not read back.
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

public static class ES3
{
    public enum EncryptionType
    {
        None, AES
    }

    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        Dictionary<string, JsonElement> values = Read(settings) ?? [];
        values[key] = JsonSerializer.SerializeToElement(value);
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(values);
        if (settings.encryptionType == EncryptionType.AES)
        {
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            using Aes aes = Cipher(settings.password, iv);
            data = [.. iv, .. aes.EncryptCbc(data, iv)];
        }

        File.WriteAllBytes(settings.path, data);
    }

    /// <summary>A missing file or key gives the default; a file that does not decrypt or parse throws.</summary>
    public static T Load<T>(string key, T defaultValue, ES3Settings settings)
        => Read(settings) is { } values && values.TryGetValue(key, out JsonElement value) ? value.Deserialize<T>() : defaultValue;

    private static Dictionary<string, JsonElement> Read(ES3Settings settings)
    {
        if (!File.Exists(settings.path))
        {
            return null;
        }

        byte[] data = File.ReadAllBytes(settings.path);
        if (settings.encryptionType == EncryptionType.AES)
        {
            using Aes aes = Cipher(settings.password, data[..16]);
            data = aes.DecryptCbc(data[16..], data[..16]);
        }

        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(data);
    }

    private static Aes Cipher(string password, byte[] salt)
    {
        Aes aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 1000, HashAlgorithmName.SHA256, 16);
        return aes;
    }
}

public sealed class ES3Settings(string path, ES3.EncryptionType encryptionType, string password)
{
    public string path = path;
    public ES3.EncryptionType encryptionType = encryptionType;
    public string password = password;
}
