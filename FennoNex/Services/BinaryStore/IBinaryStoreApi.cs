namespace FennoNex.Services.BinaryStore;

/// <summary>
/// Stores files for a user; progress reports (bytes sent, total bytes) while the file goes out.
/// </summary>
public interface IBinaryStoreApi
{
	Task<FileUploadDto?> UploadFileForUserAsync(string userId, string fileName, string filePath, IProgress<(long, long)>? progress = null);
}
