/*
 * Flushes the Windows DNS resolver cache and reports the outcome through the log callback only,
 * never by throwing.
 */
namespace WinMemoryCleaner
{
    /// <summary>
    /// Flushes the Windows DNS resolver cache.
    /// </summary>
    public class NetworkOptimizerService
    {
        public void CleanNetworkCache(Action<string> log)
        {
            try
            {
                // A nonzero return from DnsFlushResolverCache is treated as success.
                log(NativeMethods.DnsFlushResolverCache() != 0
                    ? "DNS resolver cache flushed."
                    : "DNS resolver cache could not be flushed.");
            }
            catch (Exception ex)
            {
                log("DNS resolver cache could not be flushed: " + ex.Message);
            }
        }
    }
}
