namespace DORVIDEX.Local;

/// <summary>
/// One running source as its adapter sees it; Owner identifies this run, so frames and states
/// from an earlier run of the same source are refused.
/// </summary>
public interface ICameraSourceSession
{
    Guid SourceId { get; }
    long Owner { get; }
    PlayercamPushResult PushFrame(CameraEncodedFrame frame);
    void ReportState(string state, string? candidateType = null, string? reason = null);
}
