/*
 * Keeps a thread-safe, in-process list of engine operation records. Callers append with Record or
 * RecordStart, then RecordComplete swaps the entry that has the same OperationId for its final
 * state, or appends it if there is none. Every write stores a clone and every read returns clones,
 * so callers never share entry objects with the journal. One lock guards the list, and reads
 * materialise their results inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Models
{
    /// <summary>
    /// Each new entry gets a fresh OperationId and the current UTC time; RecordComplete matches on
    /// that id, so the start and completion records must carry the same one.
    /// </summary>
    public class OperationJournalEntry
    {
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Engine { get; set; }
        public string Target { get; set; }
        public string Action { get; set; }
        public long BeforeSize { get; set; }
        public long AfterSize { get; set; }
        public long BytesProcessed { get; set; }
        public long BytesChanged { get; set; }
        public int ProcessId { get; set; }
        public DateTime? ProcessStartTime { get; set; }
        public OperationStatus Status { get; set; } = OperationStatus.Completed;
        public int ExitCode { get; set; }
        public bool IsMeasurementVerified { get; set; } = true;
        public bool IsComplete { get; set; } = true;
        public TimeSpan Duration { get; set; }
        public string Error { get; set; }
        public string RollbackInfo { get; set; }

        /// <summary>
        /// Copies every property one by one; a property added to the class must also be added here,
        /// or the journal will drop it on Record and on reads.
        /// </summary>
        public OperationJournalEntry Clone()
        {
            return new OperationJournalEntry
            {
                OperationId = OperationId,
                Timestamp = Timestamp,
                Engine = Engine,
                Target = Target,
                Action = Action,
                BeforeSize = BeforeSize,
                AfterSize = AfterSize,
                BytesProcessed = BytesProcessed,
                BytesChanged = BytesChanged,
                ProcessId = ProcessId,
                ProcessStartTime = ProcessStartTime,
                Status = Status,
                ExitCode = ExitCode,
                IsMeasurementVerified = IsMeasurementVerified,
                IsComplete = IsComplete,
                Duration = Duration,
                Error = Error,
                RollbackInfo = RollbackInfo
            };
        }
    }

    /// <summary>
    /// In-memory journal of the operations the engines performed, kept so that they can be rolled back.
    /// </summary>
    public sealed class OperationJournal
    {
        /// <summary>
        /// Shared instance for the process; the class still has its default public constructor, so
        /// separate journals can be created.
        /// </summary>
        public static OperationJournal Instance { get; } = new OperationJournal();

        /// <summary>
        /// Guards every read and write of _entries.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<OperationJournalEntry> _entries = new List<OperationJournalEntry>();

        /// <summary>Records a finished operation.</summary>
        public void Record(OperationJournalEntry entry)
        {
            lock (_lock)
            {
                // Stores a copy, so later edits to the caller's object do not change what was
                // journaled.
                _entries.Add(entry.Clone());
            }
        }

        /// <summary>Records an operation that has started; RecordComplete replaces it with its outcome.</summary>
        public void RecordStart(OperationJournalEntry entry)
        {
            // Appends without a duplicate check; two starts with the same id leave two entries,
            // and RecordComplete replaces only the first.
            Record(entry);
        }

        /// <summary>Stores the outcome of an operation recorded by RecordStart (or records it if it was not).</summary>
        public void RecordComplete(OperationJournalEntry entry)
        {
            lock (_lock)
            {
                // FindIndex returns the first match, or -1 when the id was never recorded.
                int index = _entries.FindIndex(e => e.OperationId == entry.OperationId);
                var completed = entry.Clone();
                if (index >= 0)
                {
                    _entries[index] = completed;
                }
                else
                {
                    _entries.Add(completed);
                }
            }
        }

        /// <summary>Returns the entries recorded by the named engine, oldest first.</summary>
        public IReadOnlyList<OperationJournalEntry> GetEntriesForEngine(string engineName)
        {
            lock (_lock)
            {
                // The match is ordinal and case-sensitive, and a null engineName matches entries
                // whose Engine is null. ToList runs inside the lock, so the query finishes before
                // other threads can change the list.
                return _entries.Where(e => string.Equals(e.Engine, engineName, StringComparison.Ordinal))
                               .Select(e => e.Clone())
                               .ToList();
            }
        }
    }
}
