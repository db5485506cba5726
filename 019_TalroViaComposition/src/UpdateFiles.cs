using System.Text.Json;

namespace TalroVia.Composition;

/// <summary>The file handling the update stores share: whole-file JSON reads and atomic writes.</summary>
internal static class UpdateFiles
{
    /// <summary>The stored value, or null where the file is missing or not valid JSON of that shape.</summary>
    public static T? ReadJson<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes through a temporary file beside the target, so a reader never sees half a file.</summary>
    public static void WriteAtomically(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }
}
