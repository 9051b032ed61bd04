/*
 * Holds a single string Value for responses carrying one string.
 */
namespace FennoNex.Services.TrebleApp
{
    public class StringResponse
    {
        public string Value { get; set; }
    }
}
