/*
 * Holds one drive's identity, capacity and optimization results for display and binding, with a
 * used percentage, formatted sizes and a free-space delta computed on each read. Only IsSelected
 * and OptimizationState raise PropertyChanged, and only when their value actually changes. Every
 * other property is a plain auto-property, so a bound view sees later changes to them only if it
 * reads the object again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Models;

/// <summary>
/// Represents physical disk mapping relationship between logical partitions (A:, C:, D:) 
/// and host disk identifiers.
/// </summary>
public class DriveTopologyInfo : INotifyPropertyChanged
{
    public string? VolumeName { get; set; }
    public string DriveLetter { get; set; } = "C:";
    public string? PartitionDeviceID { get; set; }
    public string? PhysicalDiskID { get; set; }
    public string? Model { get; set; }
    public string FileSystem { get; set; } = "NTFS";
    public DriveMediaType MediaType { get; set; } = DriveMediaType.Unknown;
    
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    /// <summary>
    /// Example: TotalBytes 500 and FreeBytes 125 give (375 / 500) * 100 = 75. A TotalBytes of zero
    /// or less returns 0 instead of dividing.
    /// </summary>
    public double UsedPercent => TotalBytes > 0 ? ((double)(TotalBytes - FreeBytes) / TotalBytes) * 100.0 : 0;
    
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }
    public bool IsEligible { get; set; } = true;

    public long EligibleBytes { get; set; }
    public bool IsReliablyResolved { get; set; }
    public string FormattedFreeBytes => EngineResult.FormatBytes(FreeBytes);
    public string FormattedTotalBytes => EngineResult.FormatBytes(TotalBytes);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the IsSelected and
    /// OptimizationState setters pass no argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    private DriveOptimizationState _optimizationState = DriveOptimizationState.Pending;

    public DriveOptimizationState OptimizationState
    {
        get => _optimizationState;
        set { if (_optimizationState != value) { _optimizationState = value; OnPropertyChanged(); } }
    }
    public long BytesProcessed { get; set; }
    public long BytesCleaned { get; set; }
    public long BytesSavedByCompression { get; set; }
    public long FreeBytesBefore { get; set; }
    public long FreeBytesAfter { get; set; }
    /// <summary>
    /// Positive when the drive gained free space: FreeBytesBefore of 10 GB and FreeBytesAfter of 12
    /// GB give 2 GB. The value is negative if free space shrank.
    /// </summary>
    public long FreeBytesDelta => FreeBytesAfter - FreeBytesBefore;
    public string? StatusMessage { get; set; }

    public override string ToString()
    {
        // A null PhysicalDiskID or Model prints as fallback text, while a null VolumeName prints
        // as empty parentheses.
        return $"{DriveLetter} ({VolumeName}) [{FileSystem}] -> Disk: {PhysicalDiskID ?? "Unknown"} ({Model ?? "Standard Drive"}) | Type: {MediaType} | Eligible: {IsEligible} | State: {OptimizationState}";
    }
}
