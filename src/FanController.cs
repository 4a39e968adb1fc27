using System.ServiceProcess;
using System.Text.Json.Nodes;
using Breeze.HardwareProbe;
using LibreHardwareMonitor.Hardware;

namespace Breeze.FanService;

/// <summary>
/// Owns the hardware and every decision about manual fan control. Manual settings are only
/// accepted below one temperature line, are given back above another or when the client's lease
/// runs out, and fans can be measured into tables that turn RPM targets into duties.
/// </summary>
public sealed class FanController : IDisposable
{
    /// <summary>
    /// Between the two lines, fans already under manual control stay so, but no new setting is
    /// accepted.
    /// </summary>
    public const double AllowManualBelow = 85.0;
    public const double RestoreAt = 90.0;

    // Starting a table needs both readings below 70 °C; a run in progress stops at 80 °C.
    private const double CalibrateBelow = 70.0;
    private const double CalibrationStopAt = 80.0;

    // The lowest duty ever written to a board fan; a GPU's floor is its own minimum.
    private const float MinimumBoardDuty = 20;

    // The controller only acts on whole numbers of PWM steps, so any steady set point sits up to a
    // step away from its target. A relative error beyond this once the reading has settled is
    // corrected once.
    private const double CorrectBeyond = 0.05;
    private const double Settled = 0.03;
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan CorrectAfter = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CorrectUntil = TimeSpan.FromSeconds(12);

    /// <summary>
    /// An RPM target together with the state of its single correction.
    /// </summary>
    private sealed class Target(float rpm)
    {
        public float Rpm = rpm;
        public DateTime SetAt = DateTime.UtcNow;
        public bool Corrected;
        public float? LastRpm;
    }

    private float? ceiling;
    private string? pendingRestoreReason;
    private Thread? calibration;
    /// <summary>
    /// The stop reason StopCalibration hands the running walk; null while none.
    /// </summary>
    private volatile string? cancelCalibration;
    private float calibrationProgress;

    private readonly object gate = new();
    private readonly Computer computer = new()
    {
        IsMotherboardEnabled = true,
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsControllerEnabled = true,
    };
    private readonly FirmwareFanTelemetry firmwareFans = new();
    private readonly Dictionary<string, Queue<float>> recentRpm = [];
    private readonly HashSet<string> observedTachometers = [];
    /// <summary>
    /// Fans under manual control and the duty last written; this is what a restore walks.
    /// </summary>
    private readonly Dictionary<string, ManualFan> manual = [];
    /// <summary>
    /// RPM targets; an entry exists only while its fan holds a manual duty.
    /// </summary>
    private readonly Dictionary<string, Target> targets = [];
    private CalibrationStore store = new();
    /// <summary>
    /// MinValue makes the lease count as expired until a heartbeat or successful write arrives.
    /// </summary>
    private DateTime lastHeartbeat = DateTime.MinValue;
    private string message = "";
    private string calibrationResult = "";

    public FanController()
    {
        EnsurePawnIO();
        computer.Open();
        Refresh();
        LoadCalibration();
        Describe("start");
        // Some boards do not answer their first query; detection is tried once more after a wait.
        if (!AllHardware().Any(Board))
        {
            Thread.Sleep(5000);
            Detect();
        }
    }

    private void LoadCalibration()
    {
        var fans = Fans();
        // Tables are stored under a fingerprint of the board name and the control ids.
        store = CalibrationStore.Load(
            CalibrationStore.MakeFingerprint(AllHardware().FirstOrDefault(Board)?.Name, fans.Select(f => f.Id)));
    }

    /// <summary>
    /// Logs what was readable after every driver load, and leaves the scrubbed hardware report
    /// where the UI can offer it.
    /// </summary>
    private void Describe(string when)
    {
        Log.Write($"sensors ({when}): board {AllHardware().FirstOrDefault(Board)?.Name ?? "none"}, " +
            $"cpu temperature {(CpuTemperature() is null ? "unreadable" : "ok")}, " +
            $"{Fans().Count} fan controls, {store.Tables.Count} calibrated");
        // Failing to write the report does not stop detection.
        try
        {
            var report = Privacy.Scrub(computer.GetReport());
            File.WriteAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Breeze", "fan-service-report.txt"), report);
        }
        catch (Exception) { }
    }

    /// <summary>Runs the same detection the service does on start. Returns false when nothing may be changed.</summary>
    public bool Detect()
    {
        StopCalibration("detect");
        lock (gate)
        {
            // The join in StopCalibration gives up after five seconds, so a run may still own the
            // fans here; nothing is closed then.
            if (calibration is not null || !RestoreAllLocked("detect")) return false;
            EnsurePawnIO();
            computer.Close();
            recentRpm.Clear();
            computer.Open();
            Refresh();
            firmwareFans.Refresh(useInventory: true, force: true);
            LoadCalibration();
            Describe("detect");
            return true;
        }
    }

    /// <summary>
    /// Makes sure the PawnIO driver is running before the hardware is opened.
    /// </summary>
    private static void EnsurePawnIO()
    {
        try
        {
            using var driver = new ServiceController("PawnIO");
            if (driver.Status == ServiceControllerStatus.Running) return;
            // A driver already starting is only waited for; WaitForStatus throws after ten
            // seconds, which is logged below.
            if (driver.Status != ServiceControllerStatus.StartPending) driver.Start();
            driver.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            Log.Write("PawnIO driver started");
        }
        catch (Exception e)
        {
            // Not being able to start it is no reason to stop reporting.
            Log.Write($"PawnIO driver not available: {e.Message}");
        }
    }

    // ---------------- sensing ----------------

    private IEnumerable<IHardware> AllHardware() => WithChildren(computer.Hardware);

    // Devices and their sub-hardware, depth first.
    private static IEnumerable<IHardware> WithChildren(IEnumerable<IHardware> devices)
    {
        foreach (var hardware in devices)
        {
            yield return hardware;
            foreach (var child in WithChildren(hardware.SubHardware))
                yield return child;
        }
    }

    private void Refresh() { foreach (var hardware in AllHardware()) hardware.Update(); }

    /// <summary>The Super I/O chip that carries the board's fan controls.</summary>
    private static bool Board(IHardware h) => h.HardwareType == HardwareType.SuperIO;

    private static bool Gpu(IHardware h) =>
        h.HardwareType is HardwareType.GpuIntel or HardwareType.GpuNvidia or HardwareType.GpuAmd;

    /// <summary>
    /// The hottest CPU reading: per CPU its Tctl or package sensor, or Core Max where neither exists.
    /// </summary>
    private double? CpuTemperature() => AllHardware().Where(h => h.HardwareType == HardwareType.Cpu)
        .SelectMany(h => h.Sensors)
        .Where(s => s.SensorType == SensorType.Temperature && s.Value is > 5 and < 125)
        .Where(s => s.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) || s.Name is "CPU Package" or "Core Max")
        .GroupBy(s => s.Hardware)
        .Select(group => group.OrderBy(s => s.Name == "Core Max").First().Value)
        .Max();

    /// <summary>The first plausible GPU core reading.</summary>
    private double? GpuTemperature() => AllHardware().Where(Gpu)
        .SelectMany(h => h.Sensors)
        .Where(s => s.SensorType == SensorType.Temperature && s.Name == "GPU Core")
        .Select(s => (double?)s.Value)
        .Where(v => v is > 5 and < 125)
        .FirstOrDefault();

    private List<Fan> Fans()
    {
        var found = new List<Fan>();
        // Every control on a board or GPU, paired with the tachometer of the same index.
        foreach (var device in AllHardware().Where(h => Board(h) || Gpu(h)))
            foreach (var control in device.Sensors.Where(s =>
                s.SensorType == SensorType.Control && s.Control is not null))
            {
                var tach = device.Sensors.FirstOrDefault(s =>
                    s.SensorType == SensorType.Fan && s.Index == control.Index);
                found.Add(new Fan(control.Identifier.ToString()!, device, tach, control, Gpu(device)));
            }
        return found;
    }

    /// <summary>
    /// The floor we enforce: the GPU's own minimum or the board floor, raised to the table's
    /// minimum where one was measured.
    /// </summary>
    private float MinimumDuty(Fan fan)
    {
        var floor = fan.OnGpu ? fan.Control.Control.MinSoftwareValue : MinimumBoardDuty;
        return store.Tables.TryGetValue(fan.Id, out var table) ? Math.Max(floor, table.MinimumDuty) : floor;
    }

    /// <summary>What the ceiling leaves this fan allowed to ask for.</summary>
    private float MaximumRpm(Fan fan, FanTable table)
    {
        // The ceiling is clamped into the table's range. For example, a 300 RPM ceiling on a
        // 600–1800 table allows 600.
        var limit = ceiling is { } c ? Math.Clamp(c, table.MinRpm, table.MaxRpm) : table.MaxRpm;
        // The ceiling applies to board fans only; GPU fans may always use their full range.
        return fan.OnGpu ? table.MaxRpm : limit;
    }

    /// <summary>
    /// Board fans follow the hotter of CPU and GPU, or nothing when the CPU is unreadable; GPU fans
    /// follow the GPU.
    /// </summary>
    private static double? Governing(Fan fan, double? cpu, double? gpu)
        => fan.OnGpu ? gpu : cpu is null ? null : gpu is null ? cpu : Math.Max(cpu.Value, gpu.Value);

    /// <summary>
    /// A board fan counts as connected if any of its last three readings turned; otherwise it is
    /// stopped when a table exists for it, and unknown when not.
    /// </summary>
    private string Presence(Fan fan, float? rpm)
    {
        if (fan.OnGpu) return rpm is > 0 ? "connected" : "stopped";
        if (store.NotConnected.Contains(fan.Id)) return "notConnected";
        // Keeps at most the last three readings per fan, with a missing reading counted as 0.
        if (!recentRpm.TryGetValue(fan.Id, out var recent)) recentRpm[fan.Id] = recent = [];
        recent.Enqueue(rpm ?? 0);
        while (recent.Count > 3) recent.Dequeue();
        if (recent.Any(v => v > 0)) return "connected";
        return store.Tables.ContainsKey(fan.Id) ? "stopped" : "unknown";
    }

    private static JsonObject ReadOnlyFan(string id, string source, string name, float? rpm) => new()
    {
        ["id"] = id,
        ["source"] = source,
        ["name"] = name,
        ["rpm"] = rpm,
        ["control"] = false,
        ["manual"] = null,
        ["presence"] = rpm == 0 ? "stopped" : "connected",
    };

    // ---------------- exposed state ----------------

    public JsonObject Snapshot()
    {
        lock (gate)
        {
            Refresh();
            var cpu = CpuTemperature();
            var gpu = GpuTemperature();
            var fans = new JsonArray();
            var fanList = Fans();
            foreach (var f in fanList)
            {
                var rpm = f.Tach?.Value;
                store.Tables.TryGetValue(f.Id, out var table);
                fans.Add(new JsonObject
                {
                    ["id"] = f.Id,
                    ["source"] = f.OnGpu ? "gpu" : "superio",
                    ["name"] = f.Control.Name,
                    ["rpm"] = rpm,
                    ["duty"] = f.Control.Value,
                    ["minDuty"] = MinimumDuty(f),
                    ["maxDuty"] = f.Control.Control.MaxSoftwareValue,
                    ["presence"] = Presence(f, rpm),
                    ["manual"] = manual.TryGetValue(f.Id, out var m) ? m.Duty : null,
                    ["calibrated"] = table is not null,
                    ["minRpm"] = table?.MinRpm,
                    ["maxRpm"] = table?.MaxRpm,
                    ["targetRpm"] = targets.TryGetValue(f.Id, out var t) ? t.Rpm : null,
                });
            }
            // Tachometers already paired with a control are not listed a second time as read-only
            // fans.
            var pairedTachometerIds = fanList
                .Where(f => f.Tach is not null)
                .Select(f => f.Tach!.Identifier.ToString()!)
                .ToHashSet();
            foreach (var device in AllHardware())
                foreach (var sensor in device.Sensors.Where(s =>
                    s.SensorType == SensorType.Fan && s.Value is >= 0))
                {
                    var id = sensor.Identifier.ToString()!;
                    if (pairedTachometerIds.Contains(id)) continue;
                    var value = sensor.Value!.Value;
                    // Board tachometers only appear once they have turned at least once; GPU
                    // tachometers always do.
                    if (value > 0) observedTachometers.Add(id);
                    if (Gpu(device) || observedTachometers.Contains(id))
                        fans.Add(ReadOnlyFan(id, Gpu(device) ? "gpu" : "tachometer", sensor.Name, value));
                }
            bool connected = fans.Any(f => f?["presence"]?.GetValue<string>() is "connected" or "stopped");
            // The firmware view is only forced to refresh when nothing else shows a fan, and its
            // Windows readings are only added in that case too.
            firmwareFans.Refresh(useInventory: !connected, force: !connected);
            foreach (var firmware in firmwareFans.Readings)
                if (firmware.Source != "windows" || !connected)
                    fans.Add(ReadOnlyFan(firmware.Id, firmware.Source, firmware.Name, firmware.Rpm));
            return new()
            {
                ["cpuTemperature"] = cpu,
                ["gpuTemperature"] = gpu,
                ["board"] = AllHardware().FirstOrDefault(Board)?.Name,
                ["fans"] = fans,
                ["ceiling"] = ceiling,
                ["restorePending"] = pendingRestoreReason is not null,
                ["calibration"] = new JsonObject
                {
                    ["running"] = calibration is not null,
                    ["progress"] = calibrationProgress,
                    ["result"] = calibrationResult,
                },
                ["message"] = message,
            };
        }
    }

    public void Heartbeat() { lock (gate) lastHeartbeat = DateTime.UtcNow; }

    /// <summary>Manual duty, denied unless the governing temperature currently allows manual control.</summary>
    public string? SetDuty(string id, float duty)
    {
        lock (gate)
        {
            if (calibration is not null) return "calibrating";
            Refresh();
            var fan = Fans().FirstOrDefault(f => f.Id == id);
            if (fan is null) return "unknownFan";
            if (!float.IsFinite(duty) || duty < MinimumDuty(fan) || duty > fan.Control.Control.MaxSoftwareValue)
                return "outOfRange";
            var refusal = ApplyLocked(fan, duty);
            // A plain duty drops any RPM target, so the correction pass never rescales it.
            if (refusal is null) targets.Remove(id);
            return refusal;
        }
    }

    /// <summary>
    /// Holds one fan at a measured tachometer reading instead of at a duty. Only offered once the
    /// channel has a table.
    /// </summary>
    public string? SetRpm(string id, float rpm)
    {
        lock (gate)
        {
            if (calibration is not null) return "calibrating";
            Refresh();
            var fan = Fans().FirstOrDefault(f => f.Id == id);
            if (fan is null) return "unknownFan";
            if (!store.Tables.TryGetValue(id, out var table)) return "notCalibrated";
            // An impossible request is refused instead of being clamped to something the caller
            // did not ask for.
            if (!float.IsFinite(rpm) || rpm < table.MinRpm - 1 || rpm > MaximumRpm(fan, table) + 1)
                return "outOfRange";
            // The table may solve to a duty below the enforced floor; the floor wins.
            var duty = Math.Max(table.DutyFor(rpm), MinimumDuty(fan));
            var refusal = ApplyLocked(fan, duty);
            // The target is remembered so a ceiling can pull it down again without having to
            // re-solve the table: the ceiling and the target must never disagree.
            if (refusal is null) targets[id] = new Target(rpm);
            Log.Write($"setRpm {fan.Control.Name} ({id}) {rpm:0} RPM -> {duty:0.#} % (now {fan.Tach?.Value:0} RPM): {refusal ?? "ok"}");
            return refusal;
        }
    }

    /// <summary>The UI's RPM ceiling for board fans; held targets above it are brought down to it.</summary>
    public string? Limit(float? rpm)
    {
        lock (gate)
        {
            if (rpm is { } r && (!float.IsFinite(r) || r is < 1 or > 20000)) return "outOfRange";
            // The ceiling is stored even when the rest is refused below, so later requests are
            // checked against it.
            ceiling = rpm;
            if (rpm is null) return null;
            // Nothing is written again until a pending restore has been confirmed.
            if (pendingRestoreReason is not null) return "restoreUnconfirmed";
            Refresh();
            // Only fans holding an RPM target are pulled down; fans set by duty keep their duty.
            foreach (var fan in Fans().Where(f => targets.ContainsKey(f.Id) && store.Tables.ContainsKey(f.Id)))
            {
                var limit = MaximumRpm(fan, store.Tables[fan.Id]);
                if (targets[fan.Id].Rpm <= limit) continue;
                if (ApplyLocked(fan, Math.Max(store.Tables[fan.Id].DutyFor(limit), MinimumDuty(fan))) is { } refusal)
                {
                    // Fail down, not up: a working fan is worth more than a held target.
                    RestoreAllLocked(refusal == "controlFailed" ? refusal : "thermal");
                    return refusal;
                }
                // A new target restarts its correction window and clears its correction.
                targets[fan.Id] = new Target(limit);
            }
            return null;
        }
    }

    private string? ApplyLocked(Fan fan, float duty)
    {
        // No write is made until an earlier failed restore has been confirmed.
        if (pendingRestoreReason is not null) return "restoreUnconfirmed";
        var temperature = Governing(fan, CpuTemperature(), GpuTemperature());
        if (temperature is null) return "temperatureUnreadable";
        if (temperature >= AllowManualBelow) return "tooHot";
        var control = fan.Control.Control;
        // Recorded before the write, so a write that throws still leaves this fan in the set the
        // restore walks.
        manual[fan.Id] = new ManualFan(control, duty);
        try { control.SetSoftware(duty); }
        catch (Exception) { RestoreAllLocked("controlFailed"); return "controlFailed"; }
        // A successful write renews the lease, so SafetyCheck does not expire it at once.
        lastHeartbeat = DateTime.UtcNow;
        message = "";
        return null;
    }

    /// <summary>Gives every fan back its pre-manual value under the lock that owns them.</summary>
    public bool RestoreAll(string reason)
    {
        StopCalibration(reason);
        // False while a run has not stopped within the join's wait, or while any fan could not be
        // given back.
        lock (gate) return calibration is null && RestoreAllLocked(reason);
    }

    /// <summary>
    /// Restores every fan, and keeps the decision to do so if a write fails. The first reason
    /// remains until a restore is confirmed, so a transient hardware error cannot silently turn
    /// into a different reason later.
    /// </summary>
    private bool RestoreAllLocked(string reason)
    {
        // With nothing under manual control, neither the message nor the pending reason is
        // touched.
        if (manual.Count == 0) return true;
        targets.Clear();
        foreach (var (id, fan) in manual.ToArray())
        {
            try { fan.Control.SetDefault(); manual.Remove(id); }
            catch (Exception e) { Log.Write($"restore {id} failed: {e.Message}"); }
        }
        if (manual.Count != 0)
        {
            // Only the first reason is kept while writes keep failing; later calls change the
            // message but not the reason.
            pendingRestoreReason ??= reason;
            message = "restoreUnconfirmed";
            return false;
        }
        pendingRestoreReason = null;
        message = reason;
        Log.Write($"restored all fans: {reason}");
        return true;
    }

    /// <summary>The thermal rule, re-checked on the service's own clock so it holds if the UI dies.</summary>
    public void SafetyCheck()
    {
        lock (gate)
        {
            // A running calibration owns manual state and gets its own thermal rule inside Calibrate.
            if (manual.Count == 0 || calibration is not null) return;
            // A restore whose writes failed is retried on every check until it goes through.
            if (pendingRestoreReason is { } reason) { RestoreAllLocked(reason); return; }
            if (DateTime.UtcNow - lastHeartbeat > Lease) { RestoreAllLocked("leaseExpired"); return; }
            Refresh();
            var cpu = CpuTemperature();
            var gpu = GpuTemperature();
            var fans = Fans();
            // A fan under manual control that is no longer detected gives every fan back.
            if (manual.Keys.Any(id => fans.All(f => f.Id != id))) { RestoreAllLocked("fanMissing"); return; }
            foreach (var fan in fans.Where(f => manual.ContainsKey(f.Id)))
            {
                var temperature = Governing(fan, cpu, gpu);
                // An unreadable governing temperature gives fans back, just as the restore line
                // does.
                if (temperature is null || temperature >= RestoreAt) { RestoreAllLocked("thermal"); return; }
            }
            // Once a target's reading has settled, a fan too far off it gets its duty scaled once.
            foreach (var fan in fans.Where(f => targets.ContainsKey(f.Id)))
            {
                var target = targets[fan.Id];
                var age = DateTime.UtcNow - target.SetAt;
                if (target.Corrected) continue;
                // After twelve seconds without a settled reading the target is never corrected.
                if (age > CorrectUntil) { target.Corrected = true; continue; }
                var rpm = fan.Tach?.Value;
                var previous = target.LastRpm;
                target.LastRpm = rpm;
                // A reading counts as settled only from three seconds on, when both this and the
                // previous reading turned, and when they differ by at most 3 % of the current one.
                // For example, 1020 after 1000 differs by about 2 % and is settled.
                if (age < CorrectAfter || rpm is not > 0 || previous is not > 0 ||
                    Math.Abs(rpm.Value - previous.Value) / rpm.Value > Settled) continue;
                target.Corrected = true;
                // The one allowed correction is used up even when the fan is close enough. For
                // example, 1040 RPM for a 1000 RPM target is 4 % off and is left alone.
                if (Math.Abs(rpm.Value - target.Rpm) / target.Rpm <= CorrectBeyond) continue;
                var manualState = manual[fan.Id];
                // Scales the duty by how far the reading missed, assuming speed roughly follows
                // duty. For example, 50 % giving 1200 RPM for a 1000 RPM target becomes 50 × 1000
                // / 1200 ≈ 41.7 %, then clamped between the fan's floor and its maximum.
                var duty = Math.Clamp(manualState.Duty * target.Rpm / rpm.Value, MinimumDuty(fan), manualState.Control.MaxSoftwareValue);
                Log.Write($"correct {fan.Control.Name}: {rpm:0} RPM for {target.Rpm:0}, {manualState.Duty:0.#} -> {duty:0.#} %");
                // A write that fails gives every fan back.
                try { manualState.Control.SetSoftware(duty); manual[fan.Id] = manualState with { Duty = duty }; }
                catch (Exception) { RestoreAllLocked("controlFailed"); return; }
            }
        }
    }

    // ---------------- calibration ----------------

    /// <summary>Starts a table build. Null on success; otherwise why it was refused.</summary>
    public string? StartCalibration()
    {
        lock (gate)
        {
            if (calibration is not null) return "calibrating";
            Refresh();
            var cpu = CpuTemperature();
            var gpu = GpuTemperature();
            if (cpu is null) return "temperatureUnreadable";
            // A missing GPU reading compares as false and does not block a run; the CPU reading is
            // required.
            if (cpu >= CalibrateBelow || gpu >= CalibrateBelow) return "tooHot";
            // Manual settings are given back before a run takes the fans over.
            if (!RestoreAllLocked("calibrate")) return "restoreUnconfirmed";
            // The lease is renewed so the first stop check does not end the run as leaseExpired.
            lastHeartbeat = DateTime.UtcNow;
            cancelCalibration = null;
            calibrationProgress = 0;
            calibrationResult = "";
            calibration = new Thread(Calibrate) { IsBackground = true, Name = "calibration" };
            calibration.Start();
            Log.Write("calibration started");
            return null;
        }
    }

    /// <summary>Aborts a running table build with a reason, and restores the fans through its own path.</summary>
    public void StopCalibration(string reason)
    {
        Thread running;
        lock (gate)
        {
            if (calibration is null) return;
            cancelCalibration = reason;
            running = calibration;
        }
        // The join happens outside the lock because the walk's final block needs the lock to
        // finish. It is skipped on the calibration thread itself, which would otherwise wait on
        // itself.
        if (running != Thread.CurrentThread) running.Join(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Walks every fan down from 100 % in steps, reads its tachometer once each step has settled,
    /// and builds a table from the readings. Any stop reason ends the walk and gives the fans back.
    /// </summary>
    private void Calibrate()
    {
        // The last step is the board floor; GPU fans skip every step below their own minimum.
        float[] steps = [100, 90, 80, 70, 60, 50, 40, 30, MinimumBoardDuty];
        var readings = new Dictionary<string, List<(float Duty, float RpmReading)>>();
        // The last duty written to each fan, kept so the walk can give back exactly those fans.
        var written = new Dictionary<string, ManualFan>();
        string? result = null;
        try
        {
            for (var i = 0; i < steps.Length && result is null; i++)
            {
                lock (gate)
                {
                    // The stop reason is checked before each step writes anything.
                    result = CalibrationStopReason();
                    if (result is not null) break;
                    // Each fan is only driven at steps at or above its own floor.
                    foreach (var fan in Fans())
                    {
                        var floor = fan.OnGpu ? fan.Control.Control.MinSoftwareValue : MinimumBoardDuty;
                        if (steps[i] < floor) continue;
                        var control = fan.Control.Control;
                        written[fan.Id] = new ManualFan(control, steps[i]);
                        control.SetSoftware(steps[i]);
                    }
                }
                // The first step gets five seconds to settle, later ones four; the stop reason is
                // checked every quarter second meanwhile.
                var settle = i == 0 ? 5000 : 4000;
                for (var elapsed = 0; elapsed < settle && result is null; elapsed += 250)
                {
                    Thread.Sleep(250);
                    // The lock is reentrant, so CalibrationStopReason taking it again here and at
                    // the step start is fine.
                    lock (gate) result = CalibrationStopReason();
                }
                if (result is not null) break;
                lock (gate)
                {
                    Refresh();
                    foreach (var fan in Fans())
                    {
                        var floor = fan.OnGpu ? fan.Control.Control.MinSoftwareValue : MinimumBoardDuty;
                        if (steps[i] < floor) continue;
                        if (!readings.TryGetValue(fan.Id, out var series)) readings[fan.Id] = series = [];
                        series.Add((steps[i], fan.Tach?.Value ?? 0));
                    }
                    // For example, after the third of nine steps progress is 3 / 9 ≈ 0.33.
                    calibrationProgress = (float)(i + 1) / steps.Length;
                }
            }
        }
        catch (Exception e)
        {
            // Any exception in the walk ends it as failed, and the fans are still given back
            // below.
            result = "failed";
            Log.Write($"calibration failed: {e.Message}");
        }

        lock (gate)
        {
            // What was changed is what gets given back, not what the walk was doing when it stopped.
            foreach (var (id, fan) in written) manual[id] = fan;
            if (!RestoreAllLocked(result ?? "calibrated")) result = "restoreUnconfirmed";
            if (result is null)
            {
                var tables = new Dictionary<string, FanTable>();
                var notConnected = new List<string>();
                foreach (var fan in Fans())
                {
                    if (!readings.TryGetValue(fan.Id, out var series)) continue;
                    var floor = fan.OnGpu ? fan.Control.Control.MinSoftwareValue : MinimumBoardDuty;
                    var table = FanTable.From(series, floor);
                    if (table is not null) tables[fan.Id] = table;
                    else if (!fan.OnGpu && series.All(r => r.RpmReading <= 0))
                        // A board channel that never turned at any duty is taken as not connected.
                        notConnected.Add(fan.Id);
                }
                // A failed save is only logged; the fans have already been given back.
                try { store.Replace(tables, notConnected); }
                catch (Exception e) { Log.Write($"fans.json not saved: {e.Message}"); }
                // Presence history from before the run would still hold readings taken at
                // calibration duties.
                recentRpm.Clear();
                Log.Write($"calibration done: {string.Join(", ", tables.Select(t => $"{t.Key} {t.Value.MinRpm:0}-{t.Value.MaxRpm:0} RPM from {t.Value.MinimumDuty:0}%"))}; not connected {notConnected.Count}");
            }
            else Log.Write($"calibration stopped: {result}");
            calibrationResult = result ?? "done";
            // Progress reads 1 only after a complete run; any stop resets it to 0.
            calibrationProgress = result is null ? 1 : 0;
            calibration = null;
        }
    }

    /// <summary>Why a running calibration has to stop now, checked at every step.</summary>
    private string? CalibrationStopReason()
    {
        lock (gate)
        {
            if (cancelCalibration is { } reason) return reason;
            // A run needs the client's heartbeat just like manual control does.
            if (DateTime.UtcNow - lastHeartbeat > Lease) return "leaseExpired";
            Refresh();
            var cpu = CpuTemperature();
            var gpu = GpuTemperature();
            if (cpu is null) return "temperatureUnreadable";
            return cpu >= CalibrationStopAt || gpu >= CalibrationStopAt ? "tooHot" : null;
        }
    }

    public void Dispose()
    {
        // Fans are given back before the hardware is closed.
        RestoreAll("stopped");
        lock (gate) computer.Close();
    }

    private sealed record ManualFan(IControl Control, float Duty);
    private sealed record Fan(string Id, IHardware Hardware, ISensor? Tach, ISensor Control, bool OnGpu);
}
