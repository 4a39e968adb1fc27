namespace Breeze.FanService;

/// <summary>
/// One fan's measured duty-to-RPM table, from a calibration walk down from 100 %.
/// </summary>
public sealed record FanTable(float MinimumDuty, FanTable.Point[] Points)
{
    public sealed record Point(float Duty, float Rpm);

    /// <summary>Points are kept from the slowest to the fastest.</summary>
    public float MinRpm => Points[0].Rpm;
    public float MaxRpm => Points[^1].Rpm;

    /// <summary>
    /// The walk's readings up to the first step at which the fan stood still; null when it never
    /// turned. The minimum duty is the lowest step at which it still turned, never below the floor.
    /// </summary>
    public static FanTable? From(List<(float Duty, float RpmReading)> series, float floor)
    {
        var turning = series.OrderByDescending(r => r.Duty).TakeWhile(r => r.RpmReading > 0).ToArray();
        if (turning.Length == 0) return null;
        return new(Math.Max(floor, turning.Min(r => r.Duty)),
            [.. turning.Select(r => new Point(r.Duty, r.RpmReading)).OrderBy(p => p.Rpm).ThenBy(p => p.Duty)]);
    }

    /// <summary>The duty for a speed, interpolated between the two measured points around it.</summary>
    public float DutyFor(float rpm)
    {
        var above = Array.FindIndex(Points, p => p.Rpm >= rpm);
        if (above < 0) return Points[^1].Duty;
        if (above == 0) return Points[0].Duty;
        var (low, high) = (Points[above - 1], Points[above]);
        return low.Duty + (rpm - low.Rpm) * (high.Duty - low.Duty) / (high.Rpm - low.Rpm);
    }
}
