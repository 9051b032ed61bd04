/*
 * A space within a project with name, description and tag; ProjectId is a string, as in
 * ProjectDto.
 */
using System;

namespace FennoNex.Services.TrebleApp
{
    public class SpaceDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Tag { get; set; }
        public string ProjectId { get; set; }
    }
}
