/*
 * A model under a model base, with its upload ids, source hash and producing application. The
 * source file upload id may be null.
 */
using System;

namespace FennoNex.Services.TrebleApp
{
    public class ModelDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid ModelBaseId { get; set; }
        public DateTimeOffset? CreationTime { get; set; }
        public string SourceModelSha256 { get; set; }
        public long? SourceModelFileUploadId { get; set; }
        public long ModelUploadId { get; set; }
        public string Application { get; set; }
    }
}
