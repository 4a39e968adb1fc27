/*
 * Checks the calibration pieces step by step: how FanTable.From trims a walk and how DutyFor
 * interpolates, that CalibrationStore gives tables back only under a matching fingerprint, and
 * then a full calibration through FanController whose tables a second controller loads from
 * fans.json and uses for RPM targets and a limit.
 */
using static Breeze.FanService.Tests.Board;

namespace Breeze.FanService.Tests;

public sealed class CalibrationTests
{
    [Fact]
    public void TableRules()
    {
        // Sorted by falling duty, the first reading is already 0 RPM, so TakeWhile keeps nothing
        // and From returns null.
        Assert.Null(FanTable.From([(100, 0), (50, 0)], 20));
        // The walk stops at (30, 0), so (20, 350) is dropped; the minimum duty is max(20, 40) = 40
        // and the points sort to 800, 1200, 2000 RPM.
        var table = FanTable.From([(100, 2000), (60, 1200), (40, 800), (30, 0), (20, 350)], 20)!;
        // The walk ends at the first step where the fan stood still.
        Assert.Equal((800, 2000, 40), (table.MinRpm, table.MaxRpm, table.MinimumDuty));
        // 1200 RPM is the first point at or above 1000, so 40 + (1000 − 800) × (60 − 40) / (1200 −
        // 800) = 50.
        Assert.Equal(50, table.DutyFor(1000));
        // Both steps turn, so the lowest duty is 20, and the floor of 35 lifts it to 35.
        Assert.Equal(35, FanTable.From([(100, 2000), (20, 300)], 35)!.MinimumDuty);
    }

    [Fact]
    public void StoreKeepsTablesForTheSameFingerprintOnly()
    {
        // MakeFingerprint sorts the control ids before hashing, so the reversed list at the Load
        // below gives the same fingerprint.
        var fingerprint = CalibrationStore.MakeFingerprint("store board", ["/a", "/b"]);
        // Replace writes the shared fans.json, which the next Load reads back.
        CalibrationStore.Load(fingerprint).Replace(new() { ["/a"] = FanTable.From([(100, 1500), (50, 700)], 20)! }, ["/b"]);
        var loaded = CalibrationStore.Load(CalibrationStore.MakeFingerprint("store board", ["/b", "/a"]));
        // Between (700, 50) and (1500, 100): 50 + 400 × 50 / 800 = 75.
        Assert.Equal(75, loaded.Tables["/a"].DutyFor(1100));
        Assert.Contains("/b", loaded.NotConnected);
        // A different board name hashes to a different fingerprint, so Load returns an empty
        // store.
        Assert.Empty(CalibrationStore.Load(CalibrationStore.MakeFingerprint("other board", ["/a", "/b"])).Tables);
    }

    [Fact]
    public void CalibrationMeasuresTablesThatSetRpmAndLimitUse()
    {
        // The chip takes this test's name, so its fingerprint is its own.
        var board = new Board();
        var mark = LogMark();
        using (var fans = new FanController())
        {
            // A null reply means the calibration started.
            Assert.Null(fans.StartCalibration());
            // The walk needs the client's heartbeat like manual control does.
            while (fans.Snapshot()["calibration"]!["running"]!.GetValue<bool>())
            {
                fans.Heartbeat();
                Thread.Sleep(1000);
            }
            Assert.Equal("done", fans.Snapshot()["calibration"]!["result"]!.GetValue<string>());
        }
        // 540 is 1800 × 30 / 100, the board's RPM at the lowest step that still turned, above the
        // fan's 25 % stall duty.
        Assert.Contains($"calibration done: {CpuFan} 540-1800 RPM from 30%", LogSince(mark));

        // A restart on the same board finds its tables again.
        using var again = new FanController();
        var cpu = Fan(again, CpuFan);
        Assert.Equal((true, 540, 1800, 30), (cpu["calibrated"]!.GetValue<bool>(), cpu["minRpm"]!.GetValue<float>(),
            cpu["maxRpm"]!.GetValue<float>(), cpu["minDuty"]!.GetValue<float>()));
        // The empty channel has FullRpm 0, so it never turned and is listed as not connected
        // rather than given a table.
        Assert.Equal("notConnected", Fan(again, EmptyChannel)["presence"]!.GetValue<string>());
        // Without a table, an RPM target cannot be turned into a duty.
        Assert.Equal("notCalibrated", again.SetRpm(EmptyChannel, 500));

        // The CPU fan's RPM rises in step with its duty, so the interpolated duty reproduces 1200
        // RPM within 1.
        Assert.Null(again.SetRpm(CpuFan, 1200));
        Assert.Equal(1200, Fan(again, CpuFan)["rpm"]!.GetValue<float>(), 1f);
        // The limit lowers the existing 1200 target to 900.
        Assert.Null(again.Limit(900));
        Assert.Equal(900, Fan(again, CpuFan)["targetRpm"]!.GetValue<float>());
        Assert.Equal(900, Fan(again, CpuFan)["rpm"]!.GetValue<float>(), 1f);
        // A target of 1000 is above the 900 limit, so it is refused.
        Assert.Equal("outOfRange", again.SetRpm(CpuFan, 1000));
    }
}
