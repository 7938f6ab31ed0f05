namespace WinMemoryCleaner.HyperBoost;

/// <summary>
/// How much attention a finding reported by an engine deserves.
/// </summary>
public enum FindingSeverity
{
    /// <summary>
    /// Values rise with severity, so numeric comparison ranks findings. Info is the default.
    /// </summary>
    Info,
    Warning,
    Critical
}
