using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Sytalio.Core;

namespace Sytalio.Windows;

/// <summary>
/// Keeps the client settings, keys and sign-in included, as JSON encrypted with DPAPI for the
/// current Windows user.
/// </summary>
public sealed class SecureStore
{
    public string DirectoryPath { get; }
    private string FilePath => Path.Combine(DirectoryPath, "settings.dat");

    /// <summary>
    /// Null means the user's local application data folder Sytalio; a given folder is used as it
    /// is.
    /// </summary>
    public SecureStore(string? directory)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sytalio");
        Directory.CreateDirectory(DirectoryPath);
    }

    /// <summary>
    /// A file that cannot be decrypted or read throws and is left as it is.
    /// </summary>
    public ClientSettings Load()
    {
        if (!File.Exists(FilePath)) return new();
        var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<ClientSettings>(json) ?? throw new InvalidDataException("Файл профилей пуст.");
    }

    /// <summary>
    /// The new file is written whole beside the old one and only then takes its place.
    /// </summary>
    public void Save(ClientSettings settings)
    {
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(settings), null, DataProtectionScope.CurrentUser);
        var temporary = FilePath + ".tmp";
        using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write))
        {
            file.Write(data);
            file.Flush(true);
        }
        File.Move(temporary, FilePath, true);
    }
}
