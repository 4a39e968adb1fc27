// Stand-in for LibreHardwareMonitorLib (not served here), written from the fan service's calls
// alone. The device behind it is simulated: a board described by the JSON file that the
// environment variable SIMULATED_HARDWARE names (stubs/simulated-hardware.json is a sample).
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Temperature, Fan, Control }

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

// Oblivious to nullability, as the library is: a sensor without a control has none.
#nullable disable
public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    int Index { get; }
    Identifier Identifier { get; }
    IHardware Hardware { get; }
    IControl Control { get; }
}
#nullable restore

public interface IControl
{
    float MinSoftwareValue { get; }
    float MaxSoftwareValue { get; }
    void SetSoftware(float value);
    void SetDefault();
}

/// <summary>A path-like id, unique per sensor, such as /lpc/control/0.</summary>
public sealed class Identifier(params string[] parts)
{
    public override string ToString() => "/" + string.Join('/', parts);
}

public sealed class Computer
{
    private SimulatedBoard? board;

    public bool IsMotherboardEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public IList<IHardware> Hardware { get; private set; } = [];

    /// <summary>No variable or no file means no hardware, as where nothing is readable.</summary>
    public void Open()
    {
        var path = Environment.GetEnvironmentVariable("SIMULATED_HARDWARE");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        board = new SimulatedBoard(path);
        var file = board.Read();
        List<IHardware> found = [];
        if (IsMotherboardEnabled && file.Board is { } chip)
            found.Add(new SimulatedHardware(file.Motherboard ?? "Motherboard", HardwareType.Motherboard, board, "mainboard")
            {
                SubHardware = [new SimulatedHardware(chip, HardwareType.SuperIO, board, "lpc")],
            });
        if (IsCpuEnabled && file.Cpu is { } cpu)
            found.Add(new SimulatedHardware(cpu, HardwareType.Cpu, board, "cpu"));
        if (IsGpuEnabled && file.Gpu is { } gpu)
            found.Add(new SimulatedHardware(gpu, HardwareType.GpuNvidia, board, "gpu"));
        Hardware = found;
        foreach (var hardware in found) hardware.Update();
    }

    /// <summary>Closing hands every fan back to its firmware, as the real chip does.</summary>
    public void Close()
    {
        board = null;
        Hardware = [];
    }

    public string GetReport()
    {
        var report = new System.Text.StringBuilder();
        if (board?.Read().Serial is { } serial) report.AppendLine($"Board Serial Number: {serial}");
        void Add(IHardware hardware, string indent)
        {
            report.AppendLine($"{indent}{hardware.HardwareType}: {hardware.Name}");
            foreach (var sensor in hardware.Sensors)
                report.AppendLine($"{indent}  {sensor.SensorType} {sensor.Name} ({sensor.Identifier}): {sensor.Value}");
            foreach (var child in hardware.SubHardware) Add(child, indent + "  ");
        }
        foreach (var hardware in Hardware) Add(hardware, "");
        return report.ToString();
    }
}
