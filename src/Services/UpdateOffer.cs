namespace VectorForge.Services;

/// <summary>
/// Describes an available update: version, download URL, size and SHA-256 hashes.
/// </summary>
public sealed record UpdateOffer(string Product, string Platform, string Version, string Url, long Bytes, string Sha256, string Entry, string InstallerSha256);
