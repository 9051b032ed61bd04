/*
 * Project record whose Id and ProjectId are separate string properties; its timestamps are
 * DateTime rather than the DateTimeOffset used by the other records.
 */
using System;


namespace FennoNex.Services.TrebleApp
{
    public class ProjectDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string UpdatedByUserEmail { get; set; }
        public bool IsTutorial { get; set; }
        public string ProjectId { get; set; }
        public int SpacesCount { get; set; }
    }
}
