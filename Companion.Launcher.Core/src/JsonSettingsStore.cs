using System.Security.Cryptography;
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>One profile's launcher-side values, kept as a JSON object of option id to value in one file.</summary>
public sealed class JsonSettingsStore(string path)
{
    /// <summary>The values and the SHA-256 of the file's bytes; no file reads as no values.</summary>
    public SettingsSnapshot Read()
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        byte[]? bytes = Bytes();
        if (bytes is not null)
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            foreach (JsonProperty property in document.RootElement.EnumerateObject()) values[property.Name] = property.Value.Clone();
        }
        return new(values, Revision(bytes));
    }

    /// <summary>Replaces the file with the values unless it changed since expectedRevision was read.</summary>
    public void Write(IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        if (Revision(Bytes()) != expectedRevision) throw new SettingsConflictException();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target, so the move replaces it in one step.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private byte[]? Bytes() => File.Exists(path) ? File.ReadAllBytes(path) : null;

    private static string Revision(byte[]? bytes) => bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes));
}
