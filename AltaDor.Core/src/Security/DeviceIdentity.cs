/*
 * Holds the pair of identifiers a device presents: a key and an installation id.
 */
namespace AltaDor.Core.Security;

public sealed record DeviceIdentity(string DeviceKey, string InstallationId);
