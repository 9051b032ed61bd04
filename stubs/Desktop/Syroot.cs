// Stand-in for Syroot.Windows.IO.KnownFolders (not served here): the user's Downloads folder.
namespace Syroot.Windows.IO;

public class KnownFolder
{
  internal KnownFolder(string path) => Path = path;
  public string Path { get; }
}

public static class KnownFolders
{
  public static KnownFolder Downloads =>
    new(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
}
