/*
 * Turns HUD wire frames into typed messages and prepares outgoing snapshot frames. A snapshot
 * frame is accepted in one of three shapes: a string frame, a JSON object carrying the snapshot
 * kind header, or bare snapshot JSON, and all three end in DeserializeStrict. Panel frames must be
 * typed wire frames of the panel envelope kind, with no fallback. DeserializeStrict enforces a
 * UTF-8 byte limit and an exact schema version for both message types.
 */
using System.Text;
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

public static class HudWireCodec
{
    public static LiveSnapshot DecodeSnapshotFrame(string frame, int maxJsonBytes)
    {
        // A frame that HudPanelStringFrame can extract goes through the snapshot unwrap. A JSON
        // frame with the snapshot kind header yields its inner JSON. Anything else is parsed as a
        // bare snapshot JSON.
        if (HudPanelStringFrame.TryExtract(frame, out var json))
        {
            // The extracted text can still carry a HUD_SNAPSHOT: prefix, which
            // UnwrapSnapshotBeforeParse strips.
            return UnwrapSnapshotBeforeParse(json, maxJsonBytes);
        }

        if (TryUnwrapSnapshotFromJsonWithSnapshotKindHeader(frame, out var inner))
        {
            return DeserializeStrict<LiveSnapshot>(inner, maxJsonBytes);
        }

        return DeserializeStrict<LiveSnapshot>(frame, maxJsonBytes);
    }

    public static HudPanelMessage DecodePanelFrame(string frame, int maxJsonBytes)
    {
        var json = HudPanelWireContract.ExtractJsonFromTypedWireFrame(
            frame,
            HudPanelWireContract.PanelEnvelopeKind);

        return DeserializeStrict<HudPanelMessage>(json, maxJsonBytes);
    }

    /// <summary>
    /// Skips envelope extraction, for JSON that is already unwrapped.
    /// </summary>
    public static HudPanelMessage DecodePanelJson(string json, int maxJsonBytes)
    {
        return DeserializeStrict<HudPanelMessage>(json, maxJsonBytes);
    }

    public static string PrepareSnapshotFrameForSignalR(string frame)
    {
        // Frames that are already wrapped or headered come back unchanged, so preparing a frame
        // twice never double-wraps it.
        if (HudPanelStringFrame.HasKind(frame, HudPanelWireContract.WrappedSnapshotKind))
        {
            return frame;
        }

        if (TryUnwrapSnapshotFromJsonWithSnapshotKindHeader(frame, out _))
        {
            return frame;
        }

        // Leading whitespace is allowed: "  {...}" is wrapped, while "[1]" or plain text throws
        // ArgumentException.
        if (!frame.TrimStart().StartsWith('{'))
        {
            throw new ArgumentException("SnapshotFrame must be JSON or HUD_SNAPSHOT.");
        }

        // The untrimmed frame is wrapped, so any leading whitespace is kept inside.
        return HudPanelStringFrame.Wrap(HudPanelWireContract.WrappedSnapshotKind, frame);
    }

    /// <summary>
    /// Hub may send <c>HUD_SNAPSHOT:{json}</c>; inner JSON is still raw snapshot — never deserialize the wrap object.
    /// </summary>
    public static LiveSnapshot UnwrapSnapshotBeforeParse(string json, int maxJsonBytes)
    {
        var trimmed = json.TrimStart();
        // The match is ordinal and case-sensitive, so text starting with "hud_snapshot:" is parsed
        // as plain JSON and will most likely fail there.
        if (!trimmed.StartsWith("HUD_SNAPSHOT:", StringComparison.Ordinal))
        {
            return DeserializeStrict<LiveSnapshot>(json, maxJsonBytes);
        }

        var inner = HudPanelWireContract.ExtractJsonFromTypedWireFrame(
            trimmed,
            HudPanelWireContract.WrappedSnapshotKind);

        return DeserializeStrict<LiveSnapshot>(inner, maxJsonBytes);
    }

    /// <summary>
    /// Despite its name, already-wrapped input is returned unchanged and non-JSON input throws.
    /// </summary>
    public static string WrapSnapshotJsonForSignalR(string rawSnapshotJson)
    {
        return PrepareSnapshotFrameForSignalR(rawSnapshotJson);
    }

    /// <summary>
    /// The cheap '{' test keeps non-object text away from the header parser. Only an
    /// InvalidOperationException from that parser becomes false; other exceptions propagate.
    /// </summary>
    private static bool TryUnwrapSnapshotFromJsonWithSnapshotKindHeader(string json, out string inner)
    {
        inner = string.Empty;
        var trimmed = json.TrimStart();
        if (!trimmed.StartsWith('{'))
        {
            return false;
        }

        try
        {
            return HudPanelWireContract.TryUnwrapJsonWithKindHeader(
                json,
                HudPanelWireContract.WrappedSnapshotKind,
                out inner);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }


    private static T DeserializeStrict<T>(string json, int maxJsonBytes)
    {
        // Reject oversized input before parsing.
        if (Encoding.UTF8.GetByteCount(json) > maxJsonBytes)
        {
            throw new InvalidOperationException("HUD JSON too large.");
        }

        if (typeof(T) == typeof(LiveSnapshot))
        {
            var snapshot = JsonSerializer.Deserialize(json, HudSdkJson.Default.LiveSnapshot);
            // Requires exact equality, so both older and newer schema versions are rejected.
            if (snapshot?.SchemaVersion != LiveSnapshot.CurrentSchemaVersion)
            {
                throw new InvalidDataException("Unsupported snapshotSchemaVersion.");
            }
            // The cast goes through object because T is not statically known to be LiveSnapshot.
            return (T)(object)snapshot;
        }

        if (typeof(T) == typeof(HudPanelMessage))
        {
            var panel = JsonSerializer.Deserialize(json, HudSdkJson.Default.HudPanelMessage);
            if (panel?.SchemaVersion != HudPanelMessage.CurrentSchemaVersion)
            {
                throw new InvalidDataException("Unsupported panelSchemaVersion.");
            }
            return (T)(object)panel;
        }

        // Only LiveSnapshot and HudPanelMessage are supported.
        throw new NotSupportedException(typeof(T).Name);
    }
}
