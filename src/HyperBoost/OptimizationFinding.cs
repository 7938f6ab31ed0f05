/*
 * Carries one engine's observation: its category, text, technical detail, severity (Info by
 * default), estimated byte saving and whether it can be auto-fixed.
 */
namespace WinMemoryCleaner.HyperBoost;


/// <summary>
/// A finding reported by an engine.
/// </summary>
public class OptimizationFinding
{
    public string Engine { get; set; }
    public string Category { get; set; }
    public string Description { get; set; }
    public string TechnicalDetail { get; set; }
    public FindingSeverity Severity { get; set; } = FindingSeverity.Info;
    public long EstimatedSavingBytes { get; set; }
    public bool CanAutoFix { get; set; }
}
