using System.Text.Json;

namespace PdfApp;

/// <summary>The user's settings: named strings kept in a file in the user's
/// configuration folder, written on every change.</summary>
public static class Settings
{
    static readonly object Lock = new();

    public static string Folder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AwraqPDF");

    static string File => System.IO.Path.Combine(Folder, "settings.json");

    public static string? Get(string key)
    {
        lock (Lock) return Read() is { } values && values.TryGetValue(key, out var value) ? value : null;
    }

    public static void Set(string key, string value)
    {
        lock (Lock)
        {
            // What could not be read is not written over.
            if (Read() is not { } values) return;
            values[key] = value;
            Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values));
        }
    }

    static Dictionary<string, string>? Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) ?? new();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
