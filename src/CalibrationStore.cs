using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Breeze.FanService;

/// <summary>
/// The fan tables of one board, kept in fans.json beside the log under a fingerprint of the board,
/// so tables never outlive a change of board or controls.
/// </summary>
public sealed class CalibrationStore
{
    private static readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Breeze", "fans.json");

    private sealed record Saved(string Fingerprint, Dictionary<string, FanTable> Tables, HashSet<string> NotConnected);

    private string fingerprint = "";
    public Dictionary<string, FanTable> Tables { get; private set; } = [];
    public HashSet<string> NotConnected { get; private set; } = [];

    public static string MakeFingerprint(string? boardName, IEnumerable<string> controlIds) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\n', controlIds.Order(StringComparer.Ordinal).Prepend(boardName ?? "")))));

    /// <summary>The stored tables when the file's fingerprint matches; otherwise an empty store.</summary>
    public static CalibrationStore Load(string fingerprint)
    {
        var store = new CalibrationStore { fingerprint = fingerprint };
        // An unreadable file counts as no file: the fans are measured again.
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { } saved
                && saved.Fingerprint == fingerprint)
                (store.Tables, store.NotConnected) = (saved.Tables, saved.NotConnected);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return store;
    }

    /// <summary>Takes a calibration's results and saves them; a failure to save throws.</summary>
    public void Replace(Dictionary<string, FanTable> tables, List<string> notConnected)
    {
        Tables = tables;
        NotConnected = [.. notConnected];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Saved(fingerprint, Tables, NotConnected)));
    }
}
