/*
 * Ids of a started geometry check, its task and mesh upload, plus the feedback download URL.
 */
using System;

namespace FennoNex.Services.TrebleApp
{
    public class GeometryCheckResultDto
    {
        public Guid Id { get; set; }
        public Guid TaskId { get; set; }
        public string MeshUploadId { get; set; }
        public string FeedbackDownloadUrl { get; set; }
    }
}
