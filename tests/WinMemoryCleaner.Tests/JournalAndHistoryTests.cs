using System.Diagnostics;
using WinMemoryCleaner.HyperBoost.Engines;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;
using WinMemoryCleaner.Model.History;
using WinMemoryCleaner.Service.History;

namespace WinMemoryCleaner.Tests;

public class JournalAndHistoryTests
{
    [Fact]
    public void RecordedPriorityIsRestoredOnlyForTheSameProcess()
    {
        // The child sleeps 60 seconds, long enough to outlive the test, and is killed in the
        // finally block.
        using var child = Process.Start(new ProcessStartInfo("sleep", "60"))!;
        try
        {
            child.PriorityClass = ProcessPriorityClass.BelowNormal;
            // RollbackInfo is id|priority|start ticks; the start time is what tells a reused
            // process id apart.
            var started = ProcessSafetyPolicy.GetProcessStartTimeUtc(child)!.Value;
            OperationJournal.Instance.Record(new OperationJournalEntry
            {
                Engine = "Process Activity Analyzer",
                RollbackInfo = $"{child.Id}|Normal|{started.Ticks}"
            });
            // An entry for an earlier process that had the same id must not touch this one.
            OperationJournal.Instance.Record(new OperationJournalEntry
            {
                Engine = "Process Activity Analyzer",
                RollbackInfo = $"{child.Id}|High|{started.AddMinutes(-10).Ticks}"
            });

            // At least one rather than exactly one, since the journal instance is shared by all
            // tests.
            Assert.True(ProcessAnalyzer.RestoreRecordedPriorities() >= 1);
            child.Refresh();
            Assert.Equal(ProcessPriorityClass.Normal, child.PriorityClass);
        }
        finally
        {
            child.Kill();
        }
    }

    [Fact]
    public void JournalKeepsOneEntryPerOperationWithItsOutcome()
    {
        var entry = new OperationJournalEntry { Engine = "Journal Test Engine", Target = "D:\\Games", Status = OperationStatus.Running };
        OperationJournal.Instance.RecordStart(entry);
        entry.Status = OperationStatus.Completed;
        entry.BytesChanged = 4096;
        OperationJournal.Instance.RecordComplete(entry);
        // An entry for another engine must not appear in the per-engine lookup below.
        OperationJournal.Instance.Record(new OperationJournalEntry { Engine = "Another Engine" });

        // RecordStart then RecordComplete on the same entry must leave one entry holding the final
        // outcome, not two.
        var kept = Assert.Single(OperationJournal.Instance.GetEntriesForEngine("Journal Test Engine"));
        Assert.Equal((OperationStatus.Completed, 4096L), (kept.Status, kept.BytesChanged));
    }

    [Fact]
    public void EtaIsCalculatingUntilEnoughSamplesThenAvailableThenCompleted()
    {
        var eta = new EtaEstimator();
        Assert.Equal(EtaState.Unavailable, eta.GetEta(0, 0).State);

        // After this single sample the state is still Calculating; three samples 100 ms apart give
        // a measurable rate.
        eta.ReportProgress(0);
        Assert.Equal(EtaState.Calculating, eta.GetEta(0, 1000).State);
        Thread.Sleep(100);
        eta.ReportProgress(100);
        Thread.Sleep(100);
        eta.ReportProgress(200);

        var (remaining, state) = eta.GetEta(200, 1000);
        Assert.Equal(EtaState.Available, state);
        Assert.InRange(remaining!.Value.TotalSeconds, 0.4, 2.0); // about 1000 bytes/s, 800 bytes left
        Assert.Equal(EtaState.Completed, eta.GetEta(1000, 1000).State);

        eta.Reset();
        // Reset drops the samples, so the estimate starts over even though the total is known.
        Assert.Equal(EtaState.Calculating, eta.GetEta(200, 1000).State);
    }

    [Fact]
    public void HistoryKeepsTheNewest300OnDiskNewestFirst()
    {
        using var config = new TempFolder();
        using var xdg = new ScopedVariable("XDG_CONFIG_HOME", config.Path);
        var history = new OptimizationHistoryService();
        int changes = 0;
        history.HistoryChanged += () => changes++;
        var start = DateTime.UtcNow.AddDays(-1);

        // 301 records (0 through 300), one over the cap of 300, so the oldest one, with
        // BytesDeleted 0, is dropped.
        for (int i = 0; i <= 300; i++)
        {
            history.AddRecord(new OptimizationHistoryRecord { Timestamp = start.AddMinutes(i), BytesDeleted = i });
        }

        // A fresh service reads from disk, so this checks the records were saved, not just kept in
        // memory.
        var reloaded = new OptimizationHistoryService().GetHistory();
        Assert.Equal(300, reloaded.Count);
        Assert.Equal(300, reloaded[0].BytesDeleted);
        Assert.Equal(1, reloaded[^1].BytesDeleted);

        history.ClearHistory();
        Assert.Empty(new OptimizationHistoryService().GetHistory());
        // 301 additions plus one clear raise 302 change events.
        Assert.Equal(302, changes);
    }
}
