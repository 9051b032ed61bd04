/*
 * Request body for creating a model under a model base, with the model upload id, SHA-256 hashes
 * and application and plug-in versions. The thumbnail, plug-in version, source upload and model
 * hash are nullable.
 */
using System;
using System.Collections.Generic;

namespace FennoNex.Services.TrebleApp
{
    public class CreateModelRequestDto
    {
        public Guid ModelBaseId { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null unless set.
        /// </summary>
        public List<Guid> ExternalIds { get; set; }
        public string ModelName { get; set; } = string.Empty;
        public string SourceModelSha256 { get; set; } = string.Empty;
        public string Application { get; set; } = string.Empty;
        public string ApplicationVersion { get; set; } = string.Empty;
        public long ModelUploadId { get; set; }
        public long? ThumbnailUploadId { get; set; }
        public string? ApplicationPluginVersion { get; set; }
        public long? SourceModelUploadId { get; set; }
        public string? ModelSha256 { get; set; }
    }
}
