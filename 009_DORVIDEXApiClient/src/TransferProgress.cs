/*
 * Bytes copied so far and the expected total, null if unknown.
 */
namespace DORVIDEX.ApiClient;

public sealed record TransferProgress(long BytesTransferred, long? TotalBytes);
