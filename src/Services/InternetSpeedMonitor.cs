using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace cleaner.widget
{
    /// <summary>
    /// Turns the adapter's cumulative byte counters into rates by taking the difference between two
    /// Update calls. The first sample after a reset always reports 0.
    /// </summary>
    public class InternetSpeedMonitor : IDisposable
    {
        private NetworkInterface _networkInterface;
        private long _previousReceivedBytes;
        private long _previousSentBytes;
        private DateTime _previousTime = DateTime.MinValue;
        private DateTime _lastInterfacePick = DateTime.MinValue;

        public double DownloadBytesPerSecond { get; private set; }
        public double UploadBytesPerSecond { get; private set; }

        // Re-pick the active interface periodically (handles adapter switches, e.g. unplugging a
        // USB tethering / external network adapter). Re-picking is rate limited here.
        private static readonly TimeSpan InterfaceRefreshInterval = TimeSpan.FromSeconds(15);

        public InternetSpeedMonitor()
        {
            PickInterface();
        }

        /// <summary>
        /// Drops the throughput baseline (timestamp and reported rates). The next
        /// <see cref="Update"/> reports 0 and then measures a fresh delta. Used when the monitor
        /// is started/restarted so a long-idle gap -- or a run on a different interface than the
        /// last one -- can't produce a bogus burst of bytes-per-second from stale counters.
        /// </summary>
        public void ResetBaseline()
        {
            _previousTime = DateTime.MinValue;
            DownloadBytesPerSecond = 0;
            UploadBytesPerSecond = 0;
        }

        public void Update()
        {
            try
            {
                // Rate-limited interface re-pick: cheap when nothing changed, correct when the
                // active adapter is swapped (old one unplugged → new one takes over immediately).
                if (_networkInterface == null ||
                    _networkInterface.OperationalStatus != OperationalStatus.Up ||
                    (DateTime.UtcNow - _lastInterfacePick) > InterfaceRefreshInterval)
                {
                    // If the previous and the new interface are both null, the ids compare equal,
                    // so no reset happens.
                    var previousId = _networkInterface?.Id;
                    PickInterface();
                    // Different adapter (or this is the first pick with no baseline of ours) →
                    // drop the byte/time baseline so the next delta is computed from fresh
                    // counters instead of spanning a stale gap or reading the new NIC's totals.
                    if (_networkInterface?.Id != previousId)
                    {
                        ResetBaseline();
                    }
                }

                if (_networkInterface == null)
                {
                    DownloadBytesPerSecond = 0;
                    UploadBytesPerSecond = 0;
                    return;
                }

                var stats = _networkInterface.GetIPStatistics();
                var currentTime = DateTime.UtcNow;
                // Worked example: 3,000,000 more bytes received over 2.0 s gives 1,500,000 B/s.
                var elapsed = (currentTime - _previousTime).TotalSeconds;

                // Guard against skewed samples on the first pass, after a (re)switch, or after a
                // long gap (>5 s of polling frozen → never divide bytes by a multi-second dt).
                if (_previousTime == DateTime.MinValue || elapsed <= 0 || elapsed > 5)
                {
                    _previousReceivedBytes = stats.BytesReceived;
                    _previousSentBytes = stats.BytesSent;
                    _previousTime = currentTime;
                    DownloadBytesPerSecond = 0;
                    UploadBytesPerSecond = 0;
                    return;
                }

                // These are long differences of running totals. The values are only meaningful
                // against the baseline taken from the same adapter.
                var receivedDelta = stats.BytesReceived - _previousReceivedBytes;
                var sentDelta = stats.BytesSent - _previousSentBytes;

                // Counter reset (adapter restart, driver toggle) produces a negative delta --
                // clamp to zero rather than emit a huge negative reading.
                DownloadBytesPerSecond = receivedDelta > 0 ? receivedDelta / elapsed : 0;
                UploadBytesPerSecond = sentDelta > 0 ? sentDelta / elapsed : 0;
                // The baseline moves forward even when a delta was clamped, so after a counter
                // reset the next reading measures from the new, lower totals.
                _previousReceivedBytes = stats.BytesReceived;
                _previousSentBytes = stats.BytesSent;
                _previousTime = currentTime;
            }
            catch
            {
                DownloadBytesPerSecond = 0;
                UploadBytesPerSecond = 0;
                // Clearing the interface forces a re-pick on the next Update. Its new id differs
                // from null, so the baseline is also reset.
                _networkInterface = null;
            }
        }

        public string GetNetworkSpeed()
        {
            // Every call takes a sample and moves the baseline, so calling this more often than
            // the polling interval shortens the measured window.
            Update();
            // Show the dominant direction.
            return DownloadBytesPerSecond >= UploadBytesPerSecond
                ? $"↓ {FormatSpeed(DownloadBytesPerSecond)}"
                : $"↑ {FormatSpeed(UploadBytesPerSecond)}";
        }

        /// <summary>
        /// Picks the operational, non-loopback, non-tunnel adapter carrying the most traffic.
        /// Runs on every poll (rate limited) so unplugging a USB/tethering adapter hands off
        /// cleanly to the remaining one instead of leaving the widget stuck on statistics from
        /// the now-dead NIC. Prefers adapters with an actual default gateway -- that's the one
        /// the machine is really using right now -- and falls back to the broader set if none
        /// has one (captive portal / offline-but-connected edge cases).
        /// </summary>
        private void PickInterface()
        {
            _lastInterfacePick = DateTime.UtcNow;
            try
            {
                var all = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .ToList();

                var routed = all.Where(HasGateway).ToList();
                if (routed.Count > 0)
                {
                    all = routed;
                }

                // Ranks by cumulative totals since the counters started, not by current
                // throughput. A long-running adapter can outrank a newly busy one.
                _networkInterface = all
                    .OrderByDescending(SafeTotalBytes)
                    .FirstOrDefault();
            }
            catch
            {
                _networkInterface = null;
            }
        }

        private static bool HasGateway(NetworkInterface n)
        {
            try
            {
                return n.GetIPProperties().GatewayAddresses
                    .Any(g => g?.Address != null
                        && !g.Address.Equals(System.Net.IPAddress.Any)
                        && !g.Address.Equals(System.Net.IPAddress.IPv6Any));
            }
            catch
            {
                // Adapter vanished between listing and interrogating -- don't prefer it.
                return false;
            }
        }

        private static long SafeTotalBytes(NetworkInterface n)
        {
            try
            {
                var stats = n.GetIPStatistics();
                return stats.BytesReceived + stats.BytesSent;
            }
            catch
            {
                // Interface vanished between enumeration and stats read -- rank it last.
                return 0;
            }
        }

        /// <summary>
        /// Formats a byte rate: below 1024 -> "B/s", then "KB/s", "MB/s" and "GB/s".
        /// </summary>
        public static string FormatSpeed(double bytes)
        {
            // Example: 5,242,880 B/s falls in the third band and prints "5.0 MB/s".
            if (bytes < 1024) return $"{bytes:0} B/s";
            if (bytes < 1024 * 1024) return $"{bytes / 1024:0} KB/s";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024 * 1024):0.0} MB/s";
            return $"{bytes / (1024 * 1024 * 1024):0.00} GB/s";
        }

        public void Dispose()
        {
        }
    }
}
