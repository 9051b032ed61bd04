// Stand-in for AsyncAwaitBestPractices (not served here): SafeFireAndForget, in the form the plug-in calls it.
namespace AsyncAwaitBestPractices;

public static class SafeFireAndForgetExtensions
{
  /// <summary>Runs the task without awaiting it; an exception goes to onException instead of being lost.</summary>
  public static async void SafeFireAndForget(this Task task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
  {
    try
    {
      await task.ConfigureAwait(continueOnCapturedContext);
    }
    catch (Exception ex) when (onException != null)
    {
      onException(ex);
    }
  }
}
