/*
 * Reads Windows Forms' SystemInformation.PowerStatus into a new PowerInfo on each call: whether
 * the machine runs on AC, the battery percentage and a critical-battery flag.
 */
using System.Windows.Forms;

namespace WinMemoryCleaner.HyperBoost.Services;

/// <summary>
/// Reads the machine's power state so heavy work can back off on battery.
/// </summary>
public static class PowerPolicy
{
    private const int CriticalBatteryPercent = 10;

    public sealed class PowerInfo
    {
        /// <summary>
        /// The defaults of 100 percent and on AC stay in place for machines without a usable
        /// battery reading.
        /// </summary>
        public int BatteryPercent { get; set; } = 100;
        public bool IsOnAc { get; set; } = true;
        public bool IsCriticalBattery { get; set; }
    }

    public static PowerInfo GetPowerInfo()
    {
        var info = new PowerInfo();
        var status = SystemInformation.PowerStatus;
        // Only an explicit Offline counts as battery, so an Unknown line status is treated as AC.
        info.IsOnAc = status.PowerLineStatus != PowerLineStatus.Offline;

        // BatteryLifePercent is a fraction from 0 to 1. A value outside that range, or the
        // NoSystemBattery flag, leaves the defaults.
        bool hasBattery = (status.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0 &&
                          status.BatteryLifePercent >= 0 && status.BatteryLifePercent <= 1;
        if (hasBattery)
        {
            // The fraction becomes a whole percent, e.g. 0.42 gives 42.
            info.BatteryPercent = (int)Math.Round(status.BatteryLifePercent * 100);
            // Critical applies only off AC: when Windows flags the battery critical, or at 10
            // percent or less. For example, 0.10 on battery gives 10, which is critical.
            info.IsCriticalBattery = !info.IsOnAc &&
                ((status.BatteryChargeStatus & BatteryChargeStatus.Critical) != 0 || info.BatteryPercent <= CriticalBatteryPercent);
        }

        return info;
    }
}
