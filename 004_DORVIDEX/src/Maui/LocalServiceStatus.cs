namespace DORVIDEX.Maui;

/// <summary>Where the local service stands, with the German detail text shown beside it.</summary>
public sealed record LocalServiceStatus(LocalServiceState State, string Detail);

public enum LocalServiceState { Stopped, Starting, Running, Stopping, Failed }
