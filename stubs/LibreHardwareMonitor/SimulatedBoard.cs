// Stand-in for the device: a simulated board read from a JSON file, so that temperatures and fan
// speeds can be changed while the service runs. Only the duties written through IControl live in
// memory.
using System.Text.Json;

namespace LibreHardwareMonitor.Hardware;

sealed record BoardFile(string? Motherboard, string? Board, string? Serial, string? Cpu, string? Gpu,
    float? CpuTemperature, float? GpuTemperature, FanEntry[]? Fans);

/// <summary>
/// One fan: FullRpm 0 is a channel with nothing connected; below StallDuty the fan stands still;
/// Failing makes every write to its control throw, as a failing device does.
/// </summary>
sealed record FanEntry(string Name, bool Gpu, bool Control, float FullRpm, float StallDuty,
    float FirmwareDuty, float MinDuty, bool Failing);

sealed class SimulatedBoard(string path)
{
    private static readonly JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
    private readonly Dictionary<string, float> softwareDuty = [];
    private BoardFile last = new(null, null, null, null, null, null, null, []);

    public BoardFile Read()
    {
        // A file caught half written keeps the last readings, as a sensor that misses one poll.
        try { last = JsonSerializer.Deserialize<BoardFile>(File.ReadAllText(path), options) ?? last; }
        catch (Exception e) when (e is IOException or JsonException) { }
        return last;
    }

    public float Duty(string id, FanEntry fan) => softwareDuty.TryGetValue(id, out var duty) ? duty : fan.FirmwareDuty;

    public float Rpm(string id, FanEntry fan)
    {
        var duty = Duty(id, fan);
        return duty < fan.StallDuty ? 0 : fan.FullRpm * duty / 100;
    }

    /// <summary>Null gives the fan its firmware duty back.</summary>
    public void Write(string id, float? duty)
    {
        // A fan gone from the file keeps no failure: its channel is simply handed back.
        var file = Read();
        var fan = Channels(file, gpu: false).Concat(Channels(file, gpu: true)).FirstOrDefault(c => c.Id.ToString() == id).Fan;
        if (fan?.Failing == true) throw new IOException($"simulated write failure on {fan.Name}");
        if (duty is { } value) softwareDuty[id] = value;
        else softwareDuty.Remove(id);
    }

    /// <summary>The fans of the board chip or of the GPU, numbered by their place among them.</summary>
    public static IEnumerable<(Identifier Id, FanEntry Fan, int Index)> Channels(BoardFile file, bool gpu) =>
        (file.Fans ?? []).Where(f => f.Gpu == gpu).Select((fan, index) => (new Identifier(gpu ? "gpu" : "lpc", "control", index.ToString()), fan, index));
}

sealed class SimulatedHardware(string name, HardwareType type, SimulatedBoard board, string path) : IHardware
{
    public string Name => name;
    public HardwareType HardwareType => type;
    public IHardware[] SubHardware { get; init; } = [];
    public ISensor[] Sensors { get; private set; } = [];

    /// <summary>Re-reads the board file, so every update shows its current values.</summary>
    public void Update()
    {
        var file = board.Read();
        List<ISensor> sensors = [];
        float? temperature = type switch
        {
            HardwareType.Cpu => file.CpuTemperature,
            HardwareType.GpuNvidia => file.GpuTemperature,
            _ => null,
        };
        if (temperature is { } value)
            sensors.Add(new SimulatedSensor(type == HardwareType.Cpu ? "CPU Package" : "GPU Core", SensorType.Temperature, value, 0,
                new(path, "temperature", "0"), this, null));
        if (type is HardwareType.SuperIO or HardwareType.GpuNvidia)
            foreach (var (id, fan, index) in SimulatedBoard.Channels(file, gpu: type == HardwareType.GpuNvidia))
            {
                var key = id.ToString();
                sensors.Add(new SimulatedSensor(fan.Name, SensorType.Fan, board.Rpm(key, fan), index, new(path, "fan", index.ToString()), this, null));
                if (fan.Control)
                    sensors.Add(new SimulatedSensor(fan.Name, SensorType.Control, board.Duty(key, fan), index, id, this,
                        new SimulatedControl(board, key, fan.MinDuty)));
            }
        Sensors = [.. sensors];
    }
}

sealed record SimulatedSensor(string Name, SensorType SensorType, float? Value, int Index, Identifier Identifier,
    IHardware Hardware, IControl? Control) : ISensor;

sealed class SimulatedControl(SimulatedBoard board, string id, float minimum) : IControl
{
    public float MinSoftwareValue => minimum;
    public float MaxSoftwareValue => 100;
    public void SetSoftware(float value) => board.Write(id, value);
    public void SetDefault() => board.Write(id, null);
}
