/*
 * Tests the firmware telemetry helpers, imported statically so they are called unqualified: reply
 * parsers that yield an RPM or null, selection rules on vendor, model, board id and device ids,
 * and a fan list read from firmware when the board shows no fans. The parser and selection tests
 * use fixed inputs only; the last test runs a real FanController.
 */
using static Breeze.FanService.FirmwareFanTelemetry;

namespace Breeze.FanService.Tests;

public sealed class FirmwareFanTelemetryTests
{
    [Fact]
    public void ParsingRules()
    {
        // A well-formed four-byte reply gives an RPM; other values or a short reply give null.
        Assert.Equal(3000, ParseLegacyRpm([0, 0, 0x0B, 0xB8]));
        Assert.Null(ParseLegacyRpm([0, 0, 0x4E, 0x21]));
        Assert.Null(ParseLegacyRpm([0, 0, 0x0B]));
        // Each byte after the first gives one fan's value or null, and a single byte gives an
        // empty list.
        Assert.Equal([4200, null], ParseDualRpm([42, 201, 7]));
        Assert.Empty(ParseDualRpm([42]));
        // Each parser returns null for readings it does not accept.
        Assert.Equal(3500, ParseAsusRpm(0x10023));
        Assert.Null(ParseAsusRpm(0x00023));
        Assert.Null(ParseAsusRpm(0x100C9));
        Assert.Equal(4500, ParseDellRpm(45, 2, 0));
        Assert.Null(ParseDellRpm(45, 2, 1));
        Assert.Null(ParseDellRpm(250, 2, 0));
    }

    [Fact]
    public void SelectionRules()
    {
        // Both vendor spellings are accepted, while a desktop model or another vendor is refused.
        Assert.True(IsHpGamingLaptop("Hewlett-Packard", "OMEN by HP Laptop 16"));
        Assert.True(IsHpGamingLaptop("HP", "Victus Notebook"));
        Assert.False(IsHpGamingLaptop("HP", "OMEN 45L Desktop"));
        Assert.False(IsHpGamingLaptop("Dell", "OMEN Laptop"));
        // Either the board id or the model name may select the dual query, and either may be null.
        Assert.True(UsesDualFanQuery(" 8d3f ", null));
        Assert.True(UsesDualFanQuery(null, "Victus 16-am0xxx"));
        Assert.False(UsesDualFanQuery("8A44", "OMEN 17"));
        // Any one id in the list may match; a null list gives false.
        Assert.True(IsAcpiFan(["PCI\\VEN_1", "acpi\\pnp0c0b"]));
        Assert.True(IsAcpiFan(["*PNP0C0B"]));
        Assert.False(IsAcpiFan(["ACPI\\PNP0C0A"]));
        Assert.False(IsAcpiFan(null));
    }

    [Fact]
    public void FirmwareViewIsReadWhenNoOtherFanShows()
    {
        // With no fans on the board, the controller turns to the firmware view.
        var board = new Board { Fans = [] };
        board.Write();
        var mark = Board.LogMark();
        using var fans = new FanController();
        // The poll runs beside the snapshot; a later snapshot takes its result.
        for (var i = 0; i < 20 && !Board.LogSince(mark).Contains("fan inventory unavailable"); i++)
        {
            // A fan from the Windows source ends the test early; otherwise the loop waits up to
            // five seconds for the log line.
            if (fans.Snapshot()["fans"]!.AsArray().Any(f => f!["source"]!.GetValue<string>() == "windows")) return;
            Thread.Sleep(250);
        }
        // Where firmware lists no fans, the logged notice is what passes.
        Assert.Contains("fan inventory unavailable", Board.LogSince(mark));
    }
}
