namespace DORVIDEX.Local;

/// <summary>Kind of a veto entry in the default HUD configuration.</summary>
public enum HudVetoType { Ban, Pick, Decider }
