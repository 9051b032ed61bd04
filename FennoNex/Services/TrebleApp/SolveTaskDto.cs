/*
 * State of a task: type and status as strings, creation, start, completion and estimated
 * completion times, optional progress percentage, and user-facing and detailed error texts.
 */
using System;

namespace FennoNex.Services.TrebleApp
{
    public class SolveTaskDto
    {
        public Guid Id { get; set; }
        public string TaskType { get; set; }
        public string Status { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public DateTimeOffset? CompletedAtEst { get; set; }
        public double? ProgressPercentage { get; set; }
        public string UserErrorMessage { get; set; }
        public string ErrorDetails { get; set; }
        public string UserStatusMsg { get; set; }
    }
}
