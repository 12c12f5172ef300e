using System.Text.Json;

namespace DORVIDEX.Overlay.Windows;

public sealed partial class NdiCameraCaptureHost
{
    /// <summary>
    /// Runs on the browser thread for each message of the encode page: readiness, the USB device
    /// list and its changes, the acknowledgement that frees the raw buffer, encoded VP8 frames, USB
    /// capture states and failures with their reason (the encoder when none is given). Messages
    /// from another document, session or operation are ignored; a capture whose message cannot be
    /// used fails and stops.
    /// </summary>
    private void Receive(string source, string json)
    {
        if (source != Document) return;
        Capture? capture = null; string reason = "encoder-unavailable";
        try
        {
            using JsonDocument message = JsonDocument.Parse(json);
            JsonElement root = message.RootElement;
            string? type = root.GetProperty("type").GetString();
            if (type == "ready") { documentReady?.TrySetResult(); return; }
            if (type == "unavailable") { documentReady?.TrySetException(new InvalidOperationException("encoder-unavailable")); return; }
            if (type == "devices") { listing?.TrySetResult(root.GetProperty("devices").GetRawText()); listing = null; return; }
            if (type == "devicechange") { DevicesChanged?.Invoke(); return; }
            if (root.GetProperty("session").GetString() != session || !captures.TryGetValue(root.GetProperty("operation").GetString() ?? "", out capture)) return;
            if (type == "raw-ack")
            {
                // Only the frame in flight is acknowledged; the shared buffer may then be reused.
                if (root.GetProperty("sequence").GetUInt32() != capture.RawSequence) return;
                capture.RawAcknowledged = capture.RawSequence; Volatile.Write(ref capture.RawPending, 0);
            }
            else if (type == "frame")
            {
                uint sequence = root.GetProperty("sequence").GetUInt32();
                if (sequence <= capture.Sequence) return;
                byte[] payload = root.GetProperty("data").GetBytesFromBase64();
                if (payload.Length is 0 or > MaximumPayload) throw new InvalidDataException("encoder-unavailable");
                capture.Sequence = sequence;
                // Microseconds become the 90 kHz video clock; the cast wraps after about 13 hours.
                capture.Frame(payload, root.GetProperty("key").GetBoolean(), unchecked((uint)(root.GetProperty("timestamp").GetInt64() * 9 / 100)));
            }
            else if (type == "state") capture.State(root.GetProperty("state").GetString()!, null);
            else if (type == "failed")
            {
                if (root.TryGetProperty("reason", out JsonElement value)) reason = value.GetString() ?? reason;
                throw new InvalidOperationException(reason);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (capture is null) return;
            try { capture.State("failed", reason); } catch { }
            Stop(capture);
        }
    }
}
