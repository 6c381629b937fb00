using AltaDor.Vpn.Runtime;

namespace AltaDor.Vpn.Engine;

public sealed class SingBoxManager : EngineProcessManager
{
    /// <summary>
    /// sing-box reads its config from SingBoxRuntime.ConfigPath, which stays until
    /// RemoveStartupConfigAfterReady.
    /// </summary>
    public void Start(string executablePath, string config)
    {
        Directory.CreateDirectory(SingBoxRuntime.RuntimeDirectory);
        File.WriteAllText(SingBoxRuntime.ConfigPath, config);
        StartProcess(executablePath, $"run -c \"{SingBoxRuntime.ConfigPath}\"");
    }

    public void RemoveStartupConfigAfterReady() => SingBoxRuntime.DeleteTemporaryConfig();
}
