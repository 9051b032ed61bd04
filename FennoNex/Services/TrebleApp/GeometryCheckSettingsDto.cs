/*
 * Geometry check parameters, defaulting to 4, 1.585 and 563 when not set.
 */
namespace FennoNex.Services.TrebleApp
{
    public class GeometryCheckSettingsDto
    {
        public int BasisOrder { get; set; } = 4;
        public double ElementsPerWavelength { get; set; } = 1.585;
        public double CrossoverFrequency { get; set; } = 563;
    }
}
