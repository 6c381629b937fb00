using AltaDor.Vpn.Runtime;

namespace AltaDor.Vpn.Xray;

public sealed class XrayManager : EngineProcessManager
{
    /// <summary>
    /// The config goes in through stdin, so no plain copy is left on disk.
    /// </summary>
    public void Start(string executablePath, string config) =>
        StartProcess(executablePath, "run -format=json -config=stdin:", config);
}
