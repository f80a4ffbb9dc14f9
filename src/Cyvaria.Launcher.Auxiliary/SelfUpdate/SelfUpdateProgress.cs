namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

/// <summary>One step of self-update progress, for presentation only.</summary>
public sealed record SelfUpdateProgress(SelfUpdateStage Stage, string Message, double? Percent = null);
