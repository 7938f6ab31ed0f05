using WinMemoryCleaner.HyperBoost;
using WinMemoryCleaner.HyperBoost.Engines;

namespace WinMemoryCleaner
{
    /// <summary>
    /// Lowers the priority of busy background processes (journaled, so they can be restored).
    /// </summary>
    public class CpuOptimizerService
    {
        public void OptimizeCpu(Action<string> log)
        {
            using var governor = new ResourceGovernor();
            var result = new ProcessAnalyzer(governor, log).ExecuteWithApprovedModifications(CancellationToken.None);
            foreach (var action in result.Actions)
            {
                log(action);
            }
            if (!result.Success)
            {
                log("CPU optimization failed: " + result.ErrorMessage);
            }
        }
    }
}
