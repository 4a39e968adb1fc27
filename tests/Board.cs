using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

// The suite shares one process-wide board variable, log and fans.json, so tests run one at a time.
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Breeze.FanService.Tests;

public sealed record Fan(string Name, bool Gpu = false, bool Control = true, float FullRpm = 1800, float StallDuty = 25,
    float FirmwareDuty = 40, float MinDuty = 0, bool Failing = false);

/// <summary>
/// A test's own board file for the stand-in, which re-reads it on every update. The chip is named
/// after the test, so no test finds another's tables under its fingerprint.
/// </summary>
public sealed class Board
{
    public const string CpuFan = "/lpc/control/0", EmptyChannel = "/lpc/control/2", GpuFan = "/gpu/control/0";
    private static readonly string logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Breeze", "fan-service.log");
    private readonly string path = Path.Combine(Path.GetTempPath(), $"board-{Guid.NewGuid():N}.json");

    public string Chip;
    public float? Cpu = 45;
    public float? Gpu = 40;
    public List<Fan> Fans =
    [
        new("CPU Fan"),
        new("System Fan", FullRpm: 1200, StallDuty: 15),
        new("Empty", FullRpm: 0),
        new("GPU Fan", Gpu: true, FullRpm: 3000, StallDuty: 30, FirmwareDuty: 35, MinDuty: 30),
    ];

    public Board([CallerMemberName] string chip = "")
    {
        Chip = chip;
        Environment.SetEnvironmentVariable("SIMULATED_HARDWARE", path);
        Write();
    }

    /// <summary>Written whole and moved into place, so an update never reads half a file.</summary>
    public void Write()
    {
        var json = JsonSerializer.Serialize(new { board = Chip, cpu = "CPU", gpu = "GPU", cpuTemperature = Cpu, gpuTemperature = Gpu, fans = Fans },
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        File.WriteAllText(path + ".new", json);
        File.Move(path + ".new", path, overwrite: true);
    }

    public static JsonNode Fan(FanController fans, string id) =>
        fans.Snapshot()["fans"]!.AsArray().First(fan => fan!["id"]!.GetValue<string>() == id)!;

    public static long LogMark() => File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

    /// <summary>What was logged since the mark; all of it when the log was started again meanwhile.</summary>
    public static string LogSince(long mark)
    {
        // Shared for writing, as the service may be logging at the same moment.
        using var reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var log = reader.ReadToEnd();
        return log.Length >= mark ? log[(int)mark..] : log;
    }
}
