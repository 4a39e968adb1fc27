/*
 * Reads laptop fan speeds from firmware over WMI, choosing one vendor path at construction from
 * BIOS strings in the registry, and can fall back to the Windows fan device inventory. The caller
 * invokes Refresh repeatedly. Each call harvests a finished background poll into Readings and may
 * start the next one, so Readings always reflect an earlier call. Read sends each poll to one
 * vendor reader, filters out channels that cannot be attributed to a real fan, and optionally
 * substitutes inventory entries. The observed set carries state from one poll to the next.
 */
using System.Buffers.Binary;
using System.Management;
using Microsoft.Win32;

namespace Breeze.FanService;

/// <summary>
/// Supplements LibreHardwareMonitor discovery with firmware fan telemetry on
/// laptops whose sensor chips advertise no fans. Results come from the laptop
/// vendor's WMI interface, falling back to the Windows fan inventory.
/// </summary>
sealed class FirmwareFanTelemetry
{
    enum Vendor { None, Hp, Asus, Lenovo, Dell }
    /// <summary>
    /// Applied both to WMI enumeration and to each method invocation, so a hung firmware call ends
    /// the poll instead of stalling it.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
    readonly Vendor vendor;
    readonly bool hpDualFanQuery;
    /// <summary>
    /// Ids of fans that have reported more than zero RPM in any poll so far. Read mutates it, and
    /// Refresh starts a new poll only when none is in flight.
    /// </summary>
    readonly HashSet<string> observed = [];
    Task<Reading[]>? poll;
    DateTimeOffset nextPoll;
    DateTimeOffset expiresAt;

    /// <summary>
    /// A null Rpm means the fan is listed but has no usable speed. Inventory entries are always
    /// created this way.
    /// </summary>
    internal sealed record Reading(string Id, string Source, string Name, int? Rpm);
    public Reading[] Readings { get; private set; } = [];

    public FirmwareFanTelemetry()
    {
        // If the key or a value is missing, the strings stay null and vendor ends up None.
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var maker = (bios?.GetValue("SystemManufacturer") as string)?.Trim();
        var product = bios?.GetValue("SystemProductName") as string;
        var board = bios?.GetValue("BaseBoardProduct") as string;
        hpDualFanQuery = UsesDualFanQuery(board, product);
        // HP is tested first. An HP machine that fails IsHpGamingLaptop falls through to None.
        // ASUS and Dell match as prefixes, so "ASUSTeK COMPUTER INC." gives Asus, while Lenovo
        // must match exactly.
        vendor = IsHpGamingLaptop(maker, product) ? Vendor.Hp
            : maker?.StartsWith("ASUS", StringComparison.OrdinalIgnoreCase) == true ? Vendor.Asus
            : maker?.Equals("Lenovo", StringComparison.OrdinalIgnoreCase) == true ? Vendor.Lenovo
            : maker?.StartsWith("Dell", StringComparison.OrdinalIgnoreCase) == true ? Vendor.Dell
            : Vendor.None;
    }

    /// <summary>
    /// Both a family word and a form-factor word are required. For example, "OMEN by HP Laptop 16"
    /// passes, and "OMEN 25L Desktop" fails.
    /// </summary>
    internal static bool IsHpGamingLaptop(string? maker, string? product)
    {
        if (!string.Equals(maker, "HP", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(maker, "Hewlett-Packard", StringComparison.OrdinalIgnoreCase))
            return false;
        return product is { } p
            && (p.Contains("OMEN", StringComparison.OrdinalIgnoreCase)
                || p.Contains("Victus", StringComparison.OrdinalIgnoreCase))
            && (p.Contains("Laptop", StringComparison.OrdinalIgnoreCase)
                || p.Contains("Notebook", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only consulted when vendor is Hp. The board is trimmed and compared whole, while the product
    /// is matched by substring.
    /// </summary>
    internal static bool UsesDualFanQuery(string? board, string? product)
        => board?.Trim().Equals("8D3F", StringComparison.OrdinalIgnoreCase) == true
            || product?.Contains("16-am0", StringComparison.OrdinalIgnoreCase) == true;

    // One in-flight WMI poll at a time; never block the caller.
    public void Refresh(bool useInventory, bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // A faulted or cancelled poll clears Readings and is logged. A cancelled task has no
        // Exception, so its message is empty.
        if (poll is { IsCompleted: true })
        {
            if (poll.IsCompletedSuccessfully)
                Readings = poll.Result;
            else
            {
                Readings = [];
                Log.Write("Firmware fan scan failed: " + poll.Exception?.GetBaseException().Message);
            }
            poll = null;
            bool live = Readings.Any(fan => fan.Rpm is not null);
            // If any RPM is live, polling repeats after 2 s. With no vendor path it waits 60 s,
            // otherwise 15 s. Live readings expire after 12 s, others after 120 s.
            nextPoll = now.AddSeconds(live ? 2 : vendor == Vendor.None ? 60 : 15);
            expiresAt = now.AddSeconds(live ? 12 : 120);
        }
        else if (now >= expiresAt)
        {
            // Reached when no finished poll is waiting. This drops stale values while a poll runs
            // past the expiry time.
            Readings = [];
        }
        // force skips the nextPoll wait but never starts a second concurrent poll. With vendor
        // None and no inventory, nothing is ever polled.
        if (poll is null && (vendor != Vendor.None || useInventory) && (force || now >= nextPoll))
            poll = Task.Run(() => Read(useInventory));
    }

    /// <summary>
    /// Reads bytes 2 and 3 big-endian. For example, 0x0B 0xB8 gives 3000. Values above 20000 become
    /// null.
    /// </summary>
    internal static int? ParseLegacyRpm(byte[]? payload)
    {
        if (payload is not { Length: >= 4 }) return null;
        int rpm = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(2));
        return rpm <= 20000 ? rpm : null;
    }

    internal static int?[] ParseDualRpm(byte[]? payload)
    {
        if (payload is not { Length: >= 2 }) return [];
        // Each of the first two bytes counts hundreds of RPM, so 30 gives 3000 and anything above
        // 200 gives null. A payload shorter than two bytes yields an empty array.
        return payload.Take(2).Select(value => value <= 200 ? value * 100 : (int?)null).ToArray();
    }

    internal static int? ParseAsusRpm(uint status)
    {
        // The low 16 bits hold hundreds of RPM and bit 16 must be set. For example, 0x10023 gives
        // 3500, while 0x00023 or a unit above 200 gives null.
        uint unit = status & 0xffff;
        return (status & 0x10000) == 0 || unit > 200 ? null : (int)unit * 100;
    }

    Reading[] Read(bool useInventory)
    {
        var firmware = vendor switch
        {
            Vendor.Hp => ReadHp().Select((rpm, index) => LaptopFan("hp", index, index + 1, rpm)).ToArray(),
            Vendor.Asus => ReadAsus(),
            Vendor.Lenovo => ReadLenovo(),
            Vendor.Dell => ReadDell(),
            _ => [],
        };
        // A zero reading does not mark a fan as observed.
        foreach (var fan in firmware.Where(fan => fan.Rpm is > 0))
            observed.Add(fan.Id);
        // For ASUS, Dell and dual-query HP every non-null reading passes, including zero. For
        // Lenovo and legacy HP, a channel passes only once it has spun in this or an earlier poll.
        bool knownChannels = vendor is Vendor.Asus or Vendor.Dell
            || (vendor == Vendor.Hp && hpDualFanQuery);
        var attributable = firmware.Where(fan => fan.Rpm is not null && (knownChannels || observed.Contains(fan.Id))).ToArray();
        // The inventory replaces the readings only when nothing was attributable. Its entries have
        // null Rpm, so Refresh falls back to the slower cadence.
        return useInventory && attributable.Length == 0 ? ReadWindowsInventory() : attributable;
    }

    /// <summary>
    /// The id must stay stable across polls because the observed set is keyed on it.
    /// </summary>
    static Reading LaptopFan(string vendor, int id, int ordinal, int? rpm)
        => new($"{vendor}/wmi/fan/{id}", "laptopVendor", $"Fan #{ordinal}", rpm);

    static ManagementObjectSearcher Wmi(string scope, string query)
        => new(new ManagementScope(scope), new ObjectQuery(query), new System.Management.EnumerationOptions { Timeout = Timeout });

    int?[] ReadHp()
    {
        try
        {
            // Every query creates an input object from this class. The first device whose query
            // gives any non-null RPM wins, and any exception is logged and yields an empty array.
            using var dataClass = new ManagementClass(new ManagementScope(@"\\.\root\wmi"), new ManagementPath("hpqBDataIn"), null);
            using var searcher = Wmi(@"root\wmi", "SELECT * FROM hpqBIntM");
            using var devices = searcher.Get();
            foreach (ManagementObject device in devices)
                using (device)
                {
                    // The dual query uses selector 45 once for both fans. The legacy query uses
                    // selector 17 twice, with data byte 0 and then 1.
                    var rpms = hpDualFanQuery
                        ? ParseDualRpm(QueryHp(dataClass, device, 45, 0, "hpqBIOSInt128"))
                        : [ParseLegacyRpm(QueryHp(dataClass, device, 17, 0, "hpqBIOSInt4")), ParseLegacyRpm(QueryHp(dataClass, device, 17, 1, "hpqBIOSInt4"))];
                    if (rpms.Any(rpm => rpm is not null)) return rpms;
                }
        }
        catch (Exception e) { Log.Write("HP fan telemetry unavailable: " + e.GetType().Name + ": " + e.Message); }
        return [];
    }

    /// <summary>
    /// Returns the Data bytes only when rwReturnCode is the uint 0. A missing output or any other
    /// code gives null.
    /// </summary>
    static byte[]? QueryHp(ManagementClass dataClass, ManagementObject device, uint selector, byte value, string method)
    {
        using var input = dataClass.CreateInstance()!;
        input["Sign"] = "SECU"u8.ToArray();
        input["Command"] = 0x00020008u;
        input["CommandType"] = selector;
        input["Size"] = 1u;
        input["hpqBData"] = new[] { value };
        using var parameters = device.GetMethodParameters(method);
        parameters["InData"] = input;
        using var result = device.InvokeMethod(method, parameters, new InvokeMethodOptions { Timeout = Timeout });
        using var output = result?["OutData"] as ManagementBaseObject;
        return output?["rwReturnCode"] is uint code && code == 0 ? output["Data"] as byte[] : null;
    }

    /// <summary>
    /// Three fixed device ids map to fans 0 to 2. A non-uint status, including the null that
    /// ReadValue returns on failure, leaves that fan's RPM null.
    /// </summary>
    static Reading[] ReadAsus() => ReadVendor("ASUS", "AsusAtkWmi_WMNB", device =>
        new uint[] { 0x110013, 0x110014, 0x110031 }.Select((id, index) => LaptopFan("asus", index, index + 1,
            ReadValue(device, "DSTS", "Device_ID", id, "device_status") is uint status ? ParseAsusRpm(status) : null)).ToArray());

    /// <summary>
    /// The same Lenovo id is both the FanID argument and the reading id, so the ids are not
    /// renumbered.
    /// </summary>
    static Reading[] ReadLenovo() => ReadVendor("Lenovo", "LENOVO_FAN_METHOD", device =>
        LenovoFanIds().Select((id, index) => LaptopFan("lenovo", id, index + 1,
            FanRpm(ReadValue(device, "Fan_GetCurrentFanSpeed", "FanID", id, "CurrentFanSpeed")))).ToArray());

    static Reading[] ReadDell()
    {
        // Dell exposes its BIOS tachometers as DCIM numeric sensors.
        // Readings that carry a rate unit are excluded.
        var fans = new List<Reading>();
        try
        {
            using var searcher = Wmi(@"root\dcim\sysman", "SELECT DeviceID, ElementName, CurrentReading, UnitModifier, RateUnits FROM DCIM_NumericSensor WHERE BaseUnits = 19");
            using var sensors = searcher.Get();
            foreach (ManagementObject sensor in sensors)
                using (sensor)
                {
                    if (sensor["DeviceID"] is not string id || sensor["CurrentReading"] is not { } value) continue;
                    // Convert.ToInt32 turns a null modifier or rate into 0, so sensors lacking
                    // them are read as plain RPM.
                    var rpm = ParseDellRpm(Convert.ToDouble(value), Convert.ToInt32(sensor["UnitModifier"]), Convert.ToInt32(sensor["RateUnits"]));
                    if (rpm is not int r) continue;
                    // The fallback number counts only fans already accepted, not sensors skipped
                    // above.
                    var name = sensor["ElementName"] as string ?? $"Fan #{fans.Count + 1}";
                    fans.Add(new($"dell/wmi/fan/{id}", "windows", name, r));
                }
        }
        // An absent DCIM namespace or class means no fan.
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.InvalidClass or ManagementStatus.InvalidNamespace) { }
        catch (Exception e) { Log.Write("Dell fan telemetry unavailable: " + e.GetType().Name + ": " + e.Message); }
        return [.. fans];
    }

    /// <summary>
    /// A nonzero rate gives null. Otherwise the reading is scaled by ten to the modifier, so 35
    /// with modifier 2 becomes 3500. Results below 0 or above 20000 give null.
    /// </summary>
    internal static int? ParseDellRpm(double reading, int modifier, int rate)
    {
        if (rate != 0) return null;
        double rpm = reading * Math.Pow(10, modifier);
        return rpm is >= 0 and <= 20000 ? (int)Math.Round(rpm) : null;
    }

    static int[] LenovoFanIds()
    {
        // A sorted set removes duplicate table rows and keeps ids ascending.
        var ids = new SortedSet<int>();
        try
        {
            using var searcher = Wmi(@"root\wmi", "SELECT Fan_Id FROM LENOVO_FAN_TABLE_DATA");
            using var records = searcher.Get();
            foreach (ManagementObject record in records)
                using (record)
                    if (record["Fan_Id"] is { } value)
                    {
                        int id = Convert.ToInt32(value);
                        if (id is >= 0 and < 16) ids.Add(id);
                    }
        }
        catch (ManagementException) { }
        // If the table is empty, absent or fails with a ManagementException, ids 0 and 1 are
        // tried. Other exceptions reach ReadVendor's handler.
        return ids.Count > 0 ? [.. ids] : [0, 1];
    }

    /// <summary>
    /// Null gives null. A converted value outside 0 to 20000 also gives null.
    /// </summary>
    static int? FanRpm(object? value)
    {
        if (value is null) return null;
        int rpm = Convert.ToInt32(value);
        return rpm is >= 0 and <= 20000 ? rpm : null;
    }

    /// <summary>
    /// A ManagementException yields null, so one failing channel does not abort its siblings. Other
    /// exceptions propagate to the caller.
    /// </summary>
    static object? ReadValue(ManagementObject device, string method, string inputName, object value, string outputName)
    {
        try
        {
            using var parameters = device.GetMethodParameters(method);
            parameters[inputName] = value;
            using var result = device.InvokeMethod(method, parameters, new InvokeMethodOptions { Timeout = Timeout });
            return result?[outputName];
        }
        catch (ManagementException) { return null; }
    }

    /// <summary>
    /// Instances are tried in order, and the first whose fans include any non-null RPM is returned.
    /// If none qualifies, the result is empty even when channels were listed.
    /// </summary>
    static Reading[] ReadVendor(string name, string wmiClass, Func<ManagementObject, Reading[]> read)
    {
        try
        {
            using var searcher = Wmi(@"root\wmi", "SELECT * FROM " + wmiClass);
            using var devices = searcher.Get();
            foreach (ManagementObject device in devices)
                using (device)
                {
                    var fans = read(device);
                    if (fans.Any(fan => fan.Rpm is not null)) return fans;
                }
        }
        catch (ManagementException e) when (e.ErrorCode == ManagementStatus.InvalidClass) { }
        catch (Exception e) { Log.Write($"{name} fan telemetry unavailable: {e.GetType().Name}: {e.Message}"); }
        return [];
    }

    /// <summary>
    /// Checks for the ACPI fan device id in any of three spellings. A null id array gives false.
    /// </summary>
    internal static bool IsAcpiFan(string[]? ids) => ids?.Any(id =>
        string.Equals(id, @"ACPI\PNP0C0B", StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, @"ACPI\VEN_PNP&DEV_0C0B", StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, "*PNP0C0B", StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Win32_Fan entries are used when there are any. Otherwise present System-class PnP devices
    /// carrying an ACPI fan id are collected. On an exception, whatever was already gathered is
    /// still returned.
    /// </summary>
    static Reading[] ReadWindowsInventory()
    {
        var fans = new List<Reading>();
        try
        {
            using (var searcher = Wmi(@"root\cimv2", "SELECT DeviceID, Name FROM Win32_Fan"))
            using (var devices = searcher.Get())
                foreach (ManagementObject device in devices)
                    using (device)
                        if (device["DeviceID"] is string id && !string.IsNullOrWhiteSpace(id))
                            fans.Add(new($"windows/fan/{id}", "windows", device["Name"] as string ?? "", null));
            if (fans.Count > 0) return [.. fans];
            using var pnpSearcher = Wmi(@"root\cimv2", "SELECT DeviceID, Name, HardwareID, CompatibleID FROM Win32_PnPEntity WHERE Present = TRUE AND PNPClass = 'System'");
            using var pnpDevices = pnpSearcher.Get();
            foreach (ManagementObject device in pnpDevices)
                using (device)
                    if (device["DeviceID"] is string id && (IsAcpiFan(device["HardwareID"] as string[]) || IsAcpiFan(device["CompatibleID"] as string[])))
                        fans.Add(new($"windows/acpi/{id}", "windows", device["Name"] as string ?? "", null));
        }
        catch (Exception e) { Log.Write("Windows fan inventory unavailable: " + e.GetType().Name + ": " + e.Message); }
        return [.. fans];
    }
}
