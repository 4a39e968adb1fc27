using System.Security.Principal;
using System.ServiceProcess;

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

static class Program
{
    /// <summary>
    /// With arguments the executable is a client of the running service: each argument is one
    /// request line, answered on a line of its own. Without, it is the service itself.
    /// </summary>
    static void Main(string[] args)
    {
        foreach (var request in args) Console.WriteLine(PipeServer.Request(request));
        if (args.Length > 0) return;
        using var service = new FanService();
        if (!Environment.UserInteractive) { ServiceBase.Run(service); return; }
        // From a console the same service runs until Ctrl+C.
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        service.Begin();
        stop.Wait();
        service.End();
    }
}

sealed class FanService : ServiceBase
{
    private FanController? fans;
    private PipeServer? pipe;
    private Timer? clock;

    protected override void OnStart(string[] args) => Begin();
    protected override void OnStop() => End();

    internal void Begin()
    {
        fans = new FanController();
        pipe = new PipeServer(fans, new SecurityIdentifier(WellKnownSidType.InteractiveSid, null));
        for (var i = 0; i < PipeServer.Instances; i++)
            new Thread(pipe.Run) { IsBackground = true, Name = "pipe" }.Start();
        // The thermal rule runs on the service's own clock, so it holds if the client dies.
        clock = new Timer(_ => fans?.SafetyCheck(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>Disposing the controller gives every fan back before the hardware is closed.</summary>
    internal void End()
    {
        pipe?.Stop();
        clock?.Dispose();
        fans?.Dispose();
    }
}
