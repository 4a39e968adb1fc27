/*
 * Drives FanController directly against a board file each test writes itself, checking manual
 * duties and their refusals, the safety check that hands fans back to firmware, correction of an
 * RPM target when the fan drifts off its table, writes held while a restore is unconfirmed,
 * calibration's start and stop rules, and the ways all fans are given back. The tests change
 * temperatures or fans by editing the Board object and calling Write, since each update re-reads
 * the file. A null reply means the request was applied; otherwise it is the reason it was refused.
 */
using static Breeze.FanService.Tests.Board;

namespace Breeze.FanService.Tests;

/// <summary>The fan jobs through FanController, created as the service creates it, on a simulated board.</summary>
public sealed class FanControllerTests
{
    /// <summary>
    /// The controller's last reason for handing fans back, such as "thermal" or "leaseExpired".
    /// </summary>
    private static string? Message(FanController fans) => fans.Snapshot()["message"]!.GetValue<string>();

    [Fact]
    public void SetAppliesADutyAndRefusesWhatIsNotAllowed()
    {
        var board = new Board();
        using var fans = new FanController();
        Assert.Null(fans.SetDuty(CpuFan, 60));
        Assert.Equal(60, Fan(fans, CpuFan)["manual"]!.GetValue<float>());
        // 1800 × 60 / 100 = 1080 RPM.
        Assert.Equal(1080, Fan(fans, CpuFan)["rpm"]!.GetValue<float>());
        // Both give outOfRange; the CPU fan's own MinDuty is 0, so 19 is refused by a bound above
        // the control's minimum.
        Assert.Equal("outOfRange", fans.SetDuty(CpuFan, 19));
        Assert.Equal("outOfRange", fans.SetDuty(CpuFan, float.NaN));
        Assert.Equal("unknownFan", fans.SetDuty("/lpc/control/9", 50));
        // 85 °C on the CPU makes new duties on CPU-side fans refused.
        board.Cpu = 85;
        board.Write();
        Assert.Equal("tooHot", fans.SetDuty(CpuFan, 50));
        // GPU fans follow the GPU alone.
        Assert.Null(fans.SetDuty(GpuFan, 50));
        // An unreadable CPU temperature refuses CPU-side fans too.
        board.Cpu = null;
        board.Write();
        Assert.Equal("temperatureUnreadable", fans.SetDuty(CpuFan, 50));
    }

    [Fact]
    public void SafetyClockGivesFansBackOnHeatMissingFansAndLeaseExpiry()
    {
        var board = new Board();
        using var fans = new FanController();
        Assert.Null(fans.SetDuty(CpuFan, 60));
        // With every reading normal, a safety check leaves the manual duty in place.
        fans.SafetyCheck();
        Assert.Equal(60, Fan(fans, CpuFan)["manual"]!.GetValue<float>());
        // A hot GPU is enough to hand back every fan, including the CPU fan.
        board.Gpu = 90;
        board.Write();
        fans.SafetyCheck();
        Assert.Equal("thermal", Message(fans));
        Assert.Null(Fan(fans, CpuFan)["manual"]);
        // 40 is the CPU fan's firmware duty.
        Assert.Equal(40, Fan(fans, CpuFan)["duty"]!.GetValue<float>());

        board.Gpu = 40;
        board.Write();
        Assert.Null(fans.SetDuty(CpuFan, 60));
        // A lost temperature reading counts as thermal, like heat.
        board.Cpu = null;
        board.Write();
        fans.SafetyCheck();
        Assert.Equal("thermal", Message(fans));

        board.Cpu = 45;
        board.Write();
        Assert.Null(fans.SetDuty(CpuFan, 60));
        // Kept so the fans can be put back afterwards.
        var all = board.Fans;
        board.Fans = [];
        board.Write();
        fans.SafetyCheck();
        Assert.Equal("fanMissing", Message(fans));

        board.Fans = all;
        board.Write();
        Assert.Null(fans.SetDuty(CpuFan, 60));
        // No heartbeat is sent, so the lease runs out and the next check hands the fans back.
        Thread.Sleep(FanController.Lease + TimeSpan.FromSeconds(0.5));
        fans.SafetyCheck();
        Assert.Equal("leaseExpired", Message(fans));
        Assert.Null(Fan(fans, CpuFan)["manual"]);
    }

    [Fact]
    public void RpmTargetIsCorrectedOnceItsReadingSettlesOffTheTable()
    {
        var board = new Board();
        // The four control ids are those the board reports, so this fingerprint matches the one
        // the controller computes and it loads this CPU table.
        CalibrationStore.Load(CalibrationStore.MakeFingerprint(board.Chip, ["/lpc/control/0", "/lpc/control/1", EmptyChannel, GpuFan]))
            .Replace(new() { [CpuFan] = FanTable.From([(100, 1800), (50, 900), (30, 540)], 20)! }, []);
        using var fans = new FanController();
        // 900 RPM is a table point, giving 50 %.
        Assert.Null(fans.SetRpm(CpuFan, 900));
        Assert.Equal(50, Fan(fans, CpuFan)["manual"]!.GetValue<float>());
        // The fan now runs 20 % faster than its table says.
        board.Fans[0] = board.Fans[0] with { FullRpm = 2160 };
        board.Write();
        // About five seconds of heartbeats and checks give the reading time to settle and the
        // controller time to correct.
        for (var i = 0; i < 10; i++)
        {
            fans.Heartbeat();
            fans.SafetyCheck();
            Thread.Sleep(500);
        }
        // The duty is scaled by target over reading: 50 × 900 / 1080 ≈ 41.67, which gives 2160 ×
        // 41.67 / 100 ≈ 900 RPM.
        Assert.Equal(50 * 900 / 1080f, Fan(fans, CpuFan)["manual"]!.GetValue<float>(), 0.01f);
        Assert.Equal(900, Fan(fans, CpuFan)["rpm"]!.GetValue<float>(), 1f);
    }

    [Fact]
    public void FailedWriteHoldsEveryWriteUntilTheRestoreIsConfirmed()
    {
        var board = new Board();
        // Every write to the GPU fan's control now throws, including the one that hands it back.
        board.Fans[3] = board.Fans[3] with { Failing = true };
        board.Write();
        using var fans = new FanController();
        Assert.Equal("controlFailed", fans.SetDuty(GpuFan, 50));
        // The GPU fan cannot be handed back, so the restore reports failure and stays pending.
        Assert.False(fans.RestoreAll("userRestored"));
        Assert.True(fans.Snapshot()["restorePending"]!.GetValue<bool>());
        // While the restore is unconfirmed, writes to other fans are refused as well.
        Assert.Equal("restoreUnconfirmed", fans.SetDuty(CpuFan, 50));
        // Detection is held back too.
        Assert.False(fans.Detect());

        board.Fans[3] = board.Fans[3] with { Failing = false };
        board.Write();
        // The safety check retries the restore, which now succeeds.
        fans.SafetyCheck();
        Assert.False(fans.Snapshot()["restorePending"]!.GetValue<bool>());
        // The first reason stays until the restore is confirmed.
        Assert.Equal("controlFailed", Message(fans));
        // Once the restore is confirmed, manual control works again.
        Assert.Null(fans.SetDuty(CpuFan, 50));
    }

    [Fact]
    public void CalibrationIsRefusedWhenHotAndStopsOnRequestOrHeat()
    {
        // 70 °C refuses a calibration, though it is below the 85 °C that refused a manual duty.
        var board = new Board { Cpu = 70 };
        board.Write();
        using var fans = new FanController();
        Assert.Equal("tooHot", fans.StartCalibration());
        board.Cpu = 45;
        board.Write();

        Assert.Null(fans.StartCalibration());
        // While the walk runs, manual duties and a second calibration are refused.
        Assert.Equal("calibrating", fans.SetDuty(CpuFan, 50));
        Assert.Equal("calibrating", fans.StartCalibration());
        Thread.Sleep(500);
        // The walk starts at 100 %.
        Assert.Equal(100, Fan(fans, CpuFan)["duty"]!.GetValue<float>());
        fans.StopCalibration("userStopped");
        var snapshot = fans.Snapshot();
        Assert.Equal("userStopped", snapshot["calibration"]!["result"]!.GetValue<string>());
        // Stopping gives the CPU fan its firmware 40 % back.
        Assert.Equal(40, Fan(fans, CpuFan)["duty"]!.GetValue<float>());

        Assert.Null(fans.StartCalibration());
        Thread.Sleep(500);
        // Heat during the walk stops it; the loop waits up to five seconds for that.
        board.Cpu = 80;
        board.Write();
        for (var i = 0; i < 20 && fans.Snapshot()["calibration"]!["running"]!.GetValue<bool>(); i++) Thread.Sleep(250);
        Assert.Equal("tooHot", fans.Snapshot()["calibration"]!["result"]!.GetValue<string>());
        Assert.Equal(40, Fan(fans, CpuFan)["duty"]!.GetValue<float>());
    }

    [Fact]
    public void FansAreGivenBackOnRequestOnDetectAndOnStop()
    {
        var board = new Board();
        // Not under using, since the test disposes the controller itself at the end.
        var fans = new FanController();
        Assert.Null(fans.SetDuty(CpuFan, 60));
        Assert.True(fans.RestoreAll("userRestored"));
        Assert.Equal("userRestored", Message(fans));
        Assert.Equal(40, Fan(fans, CpuFan)["duty"]!.GetValue<float>());

        Assert.Null(fans.SetDuty(CpuFan, 60));
        // A new chip name means a new board, so Detect finds a change and hands the fans back with
        // the reason "detect".
        board.Chip = "Replaced chip";
        board.Write();
        Assert.True(fans.Detect());
        Assert.Equal("Replaced chip", fans.Snapshot()["board"]!.GetValue<string>());
        Assert.Equal("detect", Message(fans));

        Assert.Null(fans.SetDuty(CpuFan, 60));
        var mark = LogMark();
        // Dispose hands the fans back and logs the reason "stopped".
        fans.Dispose();
        Assert.Contains("restored all fans: stopped", LogSince(mark));
    }
}
