/*
 * Runs one service for the whole class and reaches it through its pipe: the service's own
 * executable is started as a command-line client, one reply line per request. The tests check a
 * ping and a set, the reply to unknown or malformed lines, the refusal of a caller that is not the
 * Breeze executable, and the scrubbing of identifying lines from a hardware report.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Breeze.HardwareProbe;

namespace Breeze.FanService.Tests;

/// <summary>The service as Program starts it, reached through its pipe.</summary>
public sealed class ServiceTests : IClassFixture<ServiceTests.Running>
{
    /// <summary>
    /// xUnit builds this fixture once for the class, so Begin runs before the first test and End
    /// after the last.
    /// </summary>
    public sealed class Running : IDisposable
    {
        private readonly FanService service = new();
        /// <summary>
        /// Named explicitly, so the chip is the same for every test in the class.
        /// </summary>
        public readonly Board Board = new(nameof(ServiceTests));
        public Running() => service.Begin();
        public void Dispose() => service.End();
    }

    private readonly Running running;
    public ServiceTests(Running running) => this.running = running;

    /// <summary>The service's own executable as a command-line client, one reply line per argument.</summary>
    private static string[] Client(params string[] requests)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BreezeFanService.exe")) { RedirectStandardOutput = true };
        foreach (var request in requests) start.ArgumentList.Add(request);
        using var client = Process.Start(start)!;
        var output = client.StandardOutput.ReadToEnd();
        client.WaitForExit();
        // Trimming drops the carriage returns that end each reply line.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    [Fact]
    public void TrustedClientIsAnswered()
    {
        // $$ keeps single braces literal JSON, while {{...}} inserts the fan id.
        var replies = Client("""{"cmd":"ping"}""", $$"""{"cmd":"set","fan":"{{Board.CpuFan}}","duty":70}""");
        Assert.Equal("""{"ok":true,"protocol":1}""", replies[0]);
        var set = JsonNode.Parse(replies[1])!;
        Assert.True(set["ok"]!.GetValue<bool>());
        var fan = set["snapshot"]!["fans"]!.AsArray().First(f => f!["id"]!.GetValue<string>() == Board.CpuFan)!;
        // 1800 × 70 / 100 = 1260 RPM.
        Assert.Equal((70, 1260), (fan["manual"]!.GetValue<float>(), fan["rpm"]!.GetValue<float>()));
    }

    [Fact]
    public void UnknownOrMalformedLinesAreUnknownCommands()
    {
        // Malformed JSON gets the same reply as an unknown command.
        Assert.Equal(["""{"ok":false,"error":"unknownCommand"}""", """{"ok":false,"error":"unknownCommand"}"""],
            Client("""{"cmd":"spin"}""", "not json"));
    }

    [Fact]
    public void OtherProgramIsRefused()
    {
        var mark = Board.LogMark();
        // The request comes from the test process, not the Breeze executable, so the reply is
        // empty and the refusal is logged.
        Assert.Equal("", PipeServer.Request("""{"cmd":"ping"}"""));
        Assert.Contains("refused a client that is not Breeze", Board.LogSince(mark));
    }

    [Fact]
    public void ReportLeavesOutWhatIdentifiesTheMachine()
    {
        // The fan line must survive while the serial, machine name and user name go.
        var report = $"Board Serial Number: SIM-123\nComputer: {Environment.MachineName}\nUser: {Environment.UserName}\nFan CPU Fan: 720\n";
        var scrubbed = Privacy.Scrub(report);
        Assert.DoesNotContain("SIM-123", scrubbed);
        Assert.DoesNotContain(Environment.MachineName, scrubbed);
        // Names are matched ignoring case, so the check ignores case too.
        Assert.DoesNotContain(Environment.UserName, scrubbed, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Fan CPU Fan: 720", scrubbed);
    }
}
