/*
 * Stand-ins for the device services that MAUI leaves unimplemented on plain net10.0: preferences
 * kept in a JSON file, the cache folder, and a viewer and share sheet that print what they were
 * handed. All live in the host's data folder.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace BriraRo.Host;

/// <summary>
/// Every sharedName argument is ignored, so all calls share the one store in the file. In MAUI, a
/// sharedName picks a separate store.
/// </summary>
public class FilePreferences(string file) : IPreferences
{
    private Dictionary<string, string> Load() =>
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))! : new();

    private void Save(Dictionary<string, string> values) => File.WriteAllText(file, JsonSerializer.Serialize(values));

    public bool ContainsKey(string key, string? sharedName = null) => Load().ContainsKey(key);

    public void Remove(string key, string? sharedName = null)
    {
        var values = Load();
        if (values.Remove(key)) Save(values);
    }

    public void Clear(string? sharedName = null) => Save(new());

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        var values = Load();
        values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        Save(values);
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        Load().TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}

public class FolderFileSystem(string dataFolder) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;

    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "app")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The viewer and the share sheet: each prints the file it was handed.</summary>
public class PrintingLauncher(Action<string> print) : ILauncher, IShare
{
    private static string Describe(string? title, FileBase? file) =>
        $"{title} · {file?.FullPath} · {file?.ContentType} · {(file == null ? 0 : new FileInfo(file.FullPath).Length)} bytes";

    /// <summary>
    /// No URI is ever opened: all three URI calls give false. MAUI's Launcher hands the URI to the
    /// system instead.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(false);

    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(false);

    public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(false);

    /// <summary>
    /// The file is printed rather than shown in a viewer, and the call always reports success.
    /// </summary>
    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        print("OPEN: " + Describe(request.Title, request.File));
        return Task.FromResult(true);
    }

    public Task RequestAsync(ShareTextRequest request)
    {
        print($"SHARE: {request.Title} · {request.Text}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        print("SHARE: " + Describe(request.Title, request.File));
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        foreach (var f in request.Files ?? []) print("SHARE: " + Describe(request.Title, f));
        return Task.CompletedTask;
    }

    /// <summary>Hands the stand-ins to MAUI's static entry points through their internal setters.</summary>
    public static void Install(string dataFolder, Action<string> print)
    {
        Directory.CreateDirectory(dataFolder);
        var launcher = new PrintingLauncher(print);
        void Set(Type type, string method, object value) =>
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [value]);
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataFolder, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new FolderFileSystem(dataFolder));
        Set(typeof(Launcher), "SetDefault", launcher);
        Set(typeof(Share), "SetDefault", launcher);
    }
}
