// Stand-in for the release host: zips data/release once at start and describes it in the version
// document with its real size and SHA-256.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Worker;

internal sealed class Release
{
    private static readonly string[] RuntimeKeys = ["linux-x64", "linux-arm64", "win-x64", "win-arm64", "osx-x64", "osx-arm64"];

    public required string FileName { get; init; }
    public required byte[] Archive { get; init; }

    public static Release Build(string folder, string versionName)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file));
            }
        }
        return new Release { FileName = $"Obvora-{versionName}.zip", Archive = buffer.ToArray() };
    }

    /// <summary>The version document of data/version.json with this archive as the asset of every runtime.</summary>
    public JsonObject Document(string template, string mirrorBase)
    {
        var document = JsonNode.Parse(File.ReadAllText(template))!.AsObject();
        var sha = Convert.ToHexStringLower(SHA256.HashData(Archive));
        document["mirrors"] = new JsonArray(new JsonObject { ["base"] = mirrorBase, ["cn"] = true, ["abroad"] = true });
        document["files"] = Map(_ => FileName);
        document["sha256"] = Map(_ => sha);
        document["size"] = Map(_ => Archive.LongLength);
        return document;
    }

    private static JsonObject Map<T>(Func<string, T> value)
    {
        var map = new JsonObject();
        foreach (var key in RuntimeKeys)
        {
            map[key] = JsonValue.Create(value(key));
        }
        return map;
    }
}
