using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace AltaDor.App;

public static class DeepLinkManager
{
    /// <summary>
    /// Raised from a thread-pool thread inside the pipe loop, so UI subscribers must marshal to the
    /// dispatcher themselves.
    /// </summary>
    public static event Action<string>? LinkReceived;
    private const string Scheme = "altador";
    private static readonly string PipeName = $"AltaDorVpn.DeepLinkPipe.{Process.GetCurrentProcess().SessionId}";
    private const string MutexName = @"Local\AltaDorVpn.SingleInstance";
    private static Mutex? _instanceMutex;

    public static bool AcquireSingleInstance(string[] args)
    {
        // Keep the mutex in a static field so it stays alive for the whole process; the Local
        // prefix and the pipe name keep the check to this logon session, so each user can run one.
        _instanceMutex = new Mutex(true, MutexName, out var isFirstInstance);
        if (isFirstInstance)
        {
            StartPipeServer();
            return true;
        }

        var uri = ExtractDeepLinkArg(args);
        if (!string.IsNullOrWhiteSpace(uri))
            TryForwardToRunningInstance(uri);
        return false;
    }

    public static string? ExtractDeepLinkArg(string[] args)
        => args.FirstOrDefault(arg => arg.StartsWith($"{Scheme}://", StringComparison.OrdinalIgnoreCase));

    public static string? ExtractActivationCode(string uriText)
    {
        try
        {
            var uri = new Uri(uriText);
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && string.Equals(parts[0], "code", StringComparison.OrdinalIgnoreCase))
                {
                    var decoded = Uri.UnescapeDataString(parts[1]).Trim();
                    return string.IsNullOrWhiteSpace(decoded) ? null : decoded;
                }
            }
        }
        catch { }
        return null;
    }

    public static void RegisterUriScheme()
    {
        try
        {
            var executablePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            root.SetValue("", "URL:AltaDor VPN");
            root.SetValue("URL Protocol", "");
            using var icon = root.CreateSubKey(@"DefaultIcon");
            icon.SetValue("", $"\"{executablePath}\",0");
            using var command = root.CreateSubKey(@"shell\open\command");
            // %1 passes the clicked link as one quoted argument, which ExtractDeepLinkArg then
            // finds by its scheme prefix.
            command.SetValue("", $"\"{executablePath}\" \"%1\"");
        }
        catch { }
    }

    private static void StartPipeServer()
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Only one server instance is allowed, so a fresh stream is created for each
                    // connection after the previous one is disposed.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // ReadToEndAsync completes when the client disposes its end, so each
                    // connection delivers one whole message.
                    var value = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(value))
                        LinkReceived?.Invoke(value.Trim());
                }
                catch
                {
                    // Any error, including an exception thrown by a LinkReceived handler, pauses
                    // briefly and loops again, so the server keeps listening for the life of the
                    // process.
                    await Task.Delay(500);
                }
            }
        });
    }

    private static void TryForwardToRunningInstance(string uri)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 2000 ms for the first instance. Timeouts and write errors are swallowed,
            // and the link is then dropped.
            client.Connect(2000);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.Write(uri);
        }
        catch { }
    }
}
