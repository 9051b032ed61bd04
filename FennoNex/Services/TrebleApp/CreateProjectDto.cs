/*
 * Request body for a new project; both fields default to empty strings.
 */
namespace FennoNex.Services.TrebleApp
{
    public class CreateProjectDto
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
