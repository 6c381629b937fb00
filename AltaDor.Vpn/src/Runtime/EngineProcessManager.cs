using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace AltaDor.Vpn.Runtime;

/// <summary>
/// Runs one engine process at a time and keeps its recent output. Exited is raised only for a
/// process that ends by itself, after its output has been read; Stop raises nothing.
/// </summary>
public abstract class EngineProcessManager : IDisposable
{
    private readonly StringBuilder _log = new();
    private Process? _process;

    public bool IsRunning
    {
        get
        {
            try { return _process is { HasExited: false }; }
            catch (InvalidOperationException) { return false; }
        }
    }

    public string RecentLog { get { lock (_log) return _log.ToString(); } }
    public event EventHandler<int>? Exited;

    /// <summary>
    /// With standardInput given, it is written to the process and the stream closed, so the
    /// input never touches the disk.
    /// </summary>
    protected void StartProcess(string executablePath, string arguments, string? standardInput = null)
    {
        Stop();
        lock (_log) _log.Clear();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(executablePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = standardInput is not null,
                WorkingDirectory = Path.GetDirectoryName(executablePath),
            },
            EnableRaisingEvents = true,
        };
        process.OutputDataReceived += (_, e) => AppendLog(e.Data);
        process.ErrorDataReceived += (_, e) => AppendLog(e.Data);
        process.Exited += (_, _) =>
        {
            try
            {
                process.WaitForExit();
                if (ReferenceEquals(_process, process)) Exited?.Invoke(this, process.ExitCode);
            }
            catch (InvalidOperationException)
            {
                // Disposed by a concurrent Stop, which reports nothing.
            }
        };
        _process = process;
        try
        {
            process.Start();
        }
        catch
        {
            _process = null;
            process.Dispose();
            throw;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (standardInput is null) return;
        process.StandardInput.Write(standardInput);
        process.StandardInput.Close();
    }

    /// <summary>
    /// When the log passes 16000 characters it is trimmed to its newest 12000.
    /// </summary>
    private void AppendLog(string? line)
    {
        if (line is null) return;
        lock (_log)
        {
            _log.AppendLine(line);
            if (_log.Length > 16000) _log.Remove(0, _log.Length - 12000);
        }
    }

    public void Stop()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
        process.Dispose();
    }

    public void Dispose() => Stop();
}
