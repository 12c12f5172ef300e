/*
 * Holds one bundle's downloaded byte count; TotalBytes is null when unknown.
 */
namespace Ralrolia.Hud;

public sealed record DownloadProgress(string Bundle, long Bytes, long? TotalBytes);
