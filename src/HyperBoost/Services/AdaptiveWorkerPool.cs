/*
 * Chooses a worker count from the task type, the drive's media and the governor state. Throttled,
 * Paused and Critical states force 1, servicing is always 1, and HDDs get 1 for compression,
 * delete and scan. Otherwise the count grows with logical cores but stays small.
 */
using System;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;

namespace WinMemoryCleaner.HyperBoost.Services;

public static class AdaptiveWorkerPool
{
    public static int GetRecommendedConcurrency(WorkerTaskType taskType, DriveMediaType mediaType, GovernorState governorState)
    {
        if (governorState == GovernorState.Throttled || governorState == GovernorState.Paused || governorState == GovernorState.Critical)
            return 1;

        int cores = Environment.ProcessorCount;

        switch (taskType)
        {
            case WorkerTaskType.WindowsServicing:
                return 1;

            case WorkerTaskType.DiskCompression:
                if (mediaType == DriveMediaType.Hdd) return 1;
                return cores >= 8 ? 2 : 1;

            case WorkerTaskType.FileDelete:
                if (mediaType == DriveMediaType.Hdd) return 1;
                return cores >= 6 ? 2 : 1;

            case WorkerTaskType.MetadataScan:
                if (mediaType == DriveMediaType.Hdd) return 1;
                // For example, 16 cores give 4, 6 cores give 1 because 6 / 4 truncates to 1, and 2
                // cores give 1 because 0 is clamped up to 1.
                return Math.Clamp(cores / 4, 1, 4);

            default:
                return 1;
        }
    }
}
