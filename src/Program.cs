namespace Breeze.FanService;

static class Log
{
    static readonly object gate = new();
    static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Breeze", "fan-service.log");
    public static void Write(string line)
    {
        lock (gate)
        {
            // File errors are swallowed, so logging never throws.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Once past 256 KiB, the log is deleted and started again instead of being
                // rotated.
                if (File.Exists(path) && new FileInfo(path).Length > 262_144) File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch (Exception) { }
        }
        if (Environment.UserInteractive) Console.WriteLine(line);
    }
}
