namespace PdfApp.Views;

/// <summary>The files opened lately, newest first, kept beside the settings.</summary>
public static class RecentFiles
{
    const int Kept = 20;
    static readonly object Lock = new();

    static string File => System.IO.Path.Combine(Settings.Folder, "recent.txt");

    public static List<string> Load()
    {
        lock (Lock)
        {
            try
            {
                return System.IO.File.ReadAllLines(File).Where(l => l.Length > 0).Distinct().ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new();
            }
        }
    }

    public static void Add(string path) => Change(list =>
    {
        list.Remove(path);
        list.Insert(0, path);
    });

    public static void Remove(string path) => Change(list => list.Remove(path));

    public static void Clear() => Change(list => list.Clear());

    static void Change(Action<List<string>> change)
    {
        lock (Lock)
        {
            var list = Load();
            change(list);
            Directory.CreateDirectory(Settings.Folder);
            System.IO.File.WriteAllLines(File, list.Take(Kept));
        }
    }
}
