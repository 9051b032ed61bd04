/*
 * A geometry check task record holding input model, output model and feedback JSON upload ids,
 * timestamps, and the nested solve task with status and progress.
 */
using System;
using System.Text.Json.Serialization;

namespace FennoNex.Services.TrebleApp
{
    public class GeometryCheckTaskDto
    {
        public Guid Id { get; set; }
        public string InputModelUploadId { get; set; }
        public string OutputModelId { get; set; }
        public string FeedbackJsonUploadId { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public SolveTaskDto Task { get; set; }
    }
}
