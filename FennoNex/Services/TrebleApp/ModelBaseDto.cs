/*
 * A model base within a project, optionally tied to a space, with its creation time.
 */
using System;

namespace FennoNex.Services.TrebleApp
{
    public class ModelBaseDto

    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid ProjectId { get; set; }
        public Guid? SpaceId { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
    }
}
