/*
 * Returns the URL-decoded last path segment, ignoring any query string.
 */
using System.Web;

namespace FennoNex
{

  public class UrlUtil
  {
    public static string GetFileNameFromUrl(string downloadUrl)
    {
      int paramIndex = downloadUrl.IndexOf('?');
      if (paramIndex < 0) paramIndex = downloadUrl.Length;
      int filenameStartIndex = downloadUrl.Substring(0, paramIndex).LastIndexOf('/') + 1;
      // e.g. "/a/b/my%20file.zip?x=1" gives "my file.zip"; a trailing "/" gives an empty string.
      return HttpUtility.UrlDecode(downloadUrl.Substring(filenameStartIndex, paramIndex - filenameStartIndex));
    }
  }
}
