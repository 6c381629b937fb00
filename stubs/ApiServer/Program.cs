// Stand-in for the VPN service's API, used for local runs and tests.
using AltaDor.ApiServer;

using var standIn = ApiStandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"Serving {standIn.Address}");
Console.WriteLine($"Certificate (PEM): {ApiStandIn.CertificatePath}");
await standIn.WaitForShutdownAsync();
