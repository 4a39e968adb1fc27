using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

//  The service's only interface: a named pipe the Breeze app talks to. One JSON object
//  per line each way, serialized here, never handed to a shell.
//
//  Access is decided two ways, and both are required:
//    - the pipe ACL admits the interactive user;
//    - every client is checked to actually be a Breeze executable, via the server-side
//      process id of the other end. A writer into this pipe can drive fans, and the ACL
//      alone does not separate Breeze from any program of that user.
namespace Breeze.FanService;

public sealed class PipeServer
{
    public const string Name = "BreezeFanControl";

    // One connected client at a time, re-created by an accept loop. Four instances: the
    // app's periodic snapshot poll never stalls behind a command.
    // Longest legitimate line is a "set"; a cap stops a client that never sends a
    // newline from growing this buffer forever.
    private const int MaximumRequest = 16 * 1024;
    public const int Instances = 4;

    private readonly FanController fans;
    private readonly SecurityIdentifier allowed;
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);

    // Volatile because Stop may run on a different thread than Run's accept loop.
    private volatile bool running = true;

    public PipeServer(FanController fans, SecurityIdentifier allowed)
    {
        this.fans = fans;
        this.allowed = allowed;
    }

    public void Stop() { running = false; }

    private PipeSecurity Security()
    {
        PipeSecurity security = new();
        // Read + write covers sending a command and reading its answer, and nothing more:
        // no process creation, no pipe-attribute writes.
        security.AddAccessRule(new PipeAccessRule(allowed, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public void Run()
    {
        while (running)
        {
            try
            {
                using NamedPipeServerStream pipe = NamedPipeServerStreamAcl.Create(
                    Name, PipeDirection.InOut, Instances, PipeTransmissionMode.Byte, PipeOptions.None,
                    MaximumRequest, MaximumRequest, Security());
                pipe.WaitForConnection();
                // Stop only sets a flag and cannot wake a blocked WaitForConnection, so the flag
                // is checked again once a client arrives, and that client is dropped unserved.
                if (!running) { break; }
                // continue leaves the using scope, which disposes the pipe and disconnects the
                // refused client before a fresh instance is created.
                if (!TrustedClient(pipe)) { Log.Write("refused a client that is not Breeze"); continue; }
                Serve(pipe);
            }
            catch (Exception caught)
            {
                // An ACL mistake or a dropped client must not end the loop: without it there
                // would be a running service with no way to receive its own shutdown.
                Log.Write("pipe: " + caught.GetType().Name + ": " + caught.Message);
                // The pause keeps a failure that repeats on every pass from spinning the CPU and
                // flooding the log.
                System.Threading.Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Whether the process holding the other end of the pipe is a Breeze executable. The
    /// pipe ACL already excludes anything but the interactive user; this separates Breeze
    /// from other programs of that user, using the process the kernel reports at the other
    /// end. Only the name is consulted: this is a tamper fence against other programs of
    /// the same account, not a signature check.
    /// </summary>
    private bool TrustedClient(NamedPipeServerStream pipe)
    {
        // If the kernel cannot name the client's process, the client is refused.
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint processId)) { return false; }
        try
        {
            using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)processId);
            // A process that exited, denies access, or has no main module is refused, either
            // through the empty name or the catch below.
            string executable = System.IO.Path.GetFileName(process.MainModule?.FileName ?? "");
            return executable.Equals("breeze.exe", StringComparison.OrdinalIgnoreCase)
                   || executable.Equals("BreezeFanService.exe", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    private void Serve(NamedPipeServerStream pipe)
    {
        // Framing relies on '\n' alone, not on pipe message boundaries.
        pipe.ReadMode = PipeTransmissionMode.Byte;
        List<byte> buffer = [];

        while (running && pipe.IsConnected)
        {
            byte[] chunk = new byte[4096];
            int read;
            try { read = pipe.Read(chunk, 0, chunk.Length); }
            catch (System.IO.IOException) { break; }
            // Zero bytes means the client closed its end, and any unfinished line is discarded.
            if (read == 0) { return; }

            buffer.AddRange(chunk.AsSpan(0, read).ToArray());
            // The cap is checked after appending, so a client is dropped once the buffer holds
            // more than 16384 bytes. This includes several complete lines arriving together that
            // exceed it before any of them is handled.
            if (buffer.Count > MaximumRequest) { return; }

            int newline;
            // Several lines can arrive in one read. Each is answered in order, and any bytes after
            // the last newline wait for the next read.
            while ((newline = buffer.IndexOf((byte)'\n')) >= 0)
            {
                // Decoding happens only on a whole line, so a multi-byte UTF-8 character split
                // across two reads stays intact.
                string line = System.Text.Encoding.UTF8.GetString(buffer.GetRange(0, newline).ToArray());
                // The newline itself is consumed. A preceding carriage return stays in the text,
                // where JSON treats it as whitespace.
                buffer.RemoveRange(0, newline + 1);

                byte[] reply = System.Text.Encoding.UTF8.GetBytes(Handle(line).ToJsonString() + "\n");
                try { pipe.Write(reply, 0, reply.Length); pipe.Flush(); }
                catch (System.IO.IOException) { return; }
            }
        }
    }

    /// <summary>
    /// Most commands answer with the snapshot, so a writer never needs a second round
    /// trip to learn what its own command did.
    /// </summary>
    private JsonObject Handle(string line)
    {
        JsonObject? request;
        // Malformed JSON or a non-object both become null and end up as unknownCommand.
        try { request = JsonNode.Parse(line) as JsonObject; }
        catch (Exception) { request = null; }

        string? command = request?["cmd"]?.GetValue<string>();
        switch (command)
        {
            case "ping":
                return new JsonObject { ["ok"] = true, ["protocol"] = 1 };
            case "snapshot":
                return new JsonObject { ["ok"] = true, ["snapshot"] = fans.Snapshot() };
            case "heartbeat":
                fans.Heartbeat();
                return new JsonObject { ["ok"] = true, ["snapshot"] = fans.Snapshot() };
            case "set":
            {
                string id = request?["fan"]?.GetValue<string>() ?? "";
                // A missing duty is passed as NaN rather than a default, so it is never read as 0.
                float duty = request?["duty"]?.GetValue<float>() ?? float.NaN;
                string? failure = fans.SetDuty(id, duty);
                return new JsonObject
                {
                    ["ok"] = failure is null, ["error"] = failure, ["snapshot"] = fans.Snapshot(),
                };
            }
            case "setRpm":
            {
                string id = request?["fan"]?.GetValue<string>() ?? "";
                float rpm = request?["rpm"]?.GetValue<float>() ?? float.NaN;
                string? failure = fans.SetRpm(id, rpm);
                return new JsonObject
                {
                    ["ok"] = failure is null, ["error"] = failure, ["snapshot"] = fans.Snapshot(),
                };
            }
            case "limit":
            {
                // An absent or JSON-null rpm passes null as the ceiling.
                float? ceiling = request?["rpm"] is JsonValue number ? number.GetValue<float>() : null;
                string? failure = fans.Limit(ceiling);
                return new JsonObject
                {
                    ["ok"] = failure is null, ["error"] = failure, ["snapshot"] = fans.Snapshot(),
                };
            }
            case "calibrate":
            {
                string? failure = fans.StartCalibration();
                return new JsonObject
                {
                    ["ok"] = failure is null, ["error"] = failure, ["snapshot"] = fans.Snapshot(),
                };
            }
            case "calibrateStop":
                fans.StopCalibration("userStopped");
                return new JsonObject { ["ok"] = true, ["snapshot"] = fans.Snapshot() };
            case "detect":
            {
                bool restored = fans.Detect();
                return new JsonObject { ["ok"] = restored, ["error"] = restored ? null : "restoreUnconfirmed", ["snapshot"] = fans.Snapshot() };
            }
            case "auto":
            case "quit":
            {
                // An unconfirmed restore is the dangerous case, so answer ok=false rather
                // than a bare ok: the writer must know to re-send it.
                bool restored = fans.RestoreAll(command == "quit" ? "appQuit" : "userRestored");
                return new JsonObject { ["ok"] = restored, ["error"] = restored ? null : "restoreUnconfirmed", ["snapshot"] = fans.Snapshot() };
            }
            default:
                return new JsonObject { ["ok"] = false, ["error"] = "unknownCommand" };
        }
    }

    /// <summary>Client side: one request, one response.</summary>
    public static string Request(string json, int timeoutMs = 5000)
    {
        using NamedPipeClientStream pipe = new(".", Name, PipeDirection.InOut);
        // This throws a TimeoutException after timeoutMs if no server instance is free.
        pipe.Connect(timeoutMs);
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(json.Trim() + "\n");
        pipe.Write(payload, 0, payload.Length);
        pipe.Flush();
        using StreamReader reader = new(pipe, System.Text.Encoding.UTF8);
        // Exactly one reply line is read. An empty string means the server closed without
        // answering.
        return reader.ReadLine() ?? "";
    }
}
