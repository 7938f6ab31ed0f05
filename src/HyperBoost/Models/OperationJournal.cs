using System;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Models
{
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
}
