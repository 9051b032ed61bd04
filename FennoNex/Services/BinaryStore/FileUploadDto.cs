namespace FennoNex.Services.BinaryStore
{
    /// <summary>
    /// A stored file; the store gives its id as a string, which callers parse as a long.
    /// </summary>
    public class FileUploadDto
    {
        public string id { get; set; }
    }
}
