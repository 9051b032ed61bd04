/*
 * Shows plug-in messages through Rhino's message box, pairing each kind of message with an icon
 * and a button set and turning the clicked button into a bool or nullable bool. It also opens web
 * pages through the operating system shell and opens folders through IOUtil.
 */
using FennoNex.Services.RhinoAbstractions;

namespace FennoNex.Services;

public sealed class RhinoDialogService : IDialogService
{
    public void ShowMessage(string message, string title)
    {
        Rhino.UI.Dialogs.ShowMessage(message, title, Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Information);
    }

    public void ShowError(string message, string title)
    {
        Rhino.UI.Dialogs.ShowMessage(message, title, Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Error);
    }

    public bool ShowYesNoQuestion(string message, string title)
    {
        // Only a Yes click gives true; No, and any other result such as closing the box, gives
        // false.
        return Rhino.UI.Dialogs.ShowMessage(message, title, Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question) == Rhino.UI.ShowMessageResult.Yes;
    }

    public bool? ShowYesNoCancelQuestion(string message, string title)
    {
        var result = Rhino.UI.Dialogs.ShowMessage(message, title, Rhino.UI.ShowMessageButton.YesNoCancel, Rhino.UI.ShowMessageIcon.Question);
        // Yes maps to true and No to false; Cancel, or any other result, maps to null, so callers
        // must handle all three states.
        return result switch
        {
            Rhino.UI.ShowMessageResult.Yes => true,
            Rhino.UI.ShowMessageResult.No => false,
            _ => null,
        };
    }

    public void ShowWarning(string message, string title)
    {
        Rhino.UI.Dialogs.ShowMessage(message, title, Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Warning);
    }

    public void OpenUrl(string url)
    {
        // Only allow absolute http/https URLs to prevent protocol handler abuse
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Only absolute http/https URLs are supported.", nameof(url));
        }
        // The normalized AbsoluteUri is passed rather than the raw input, and shell execution
        // hands it to the system's registered handler for http/https.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { UseShellExecute = true, FileName = uri.AbsoluteUri });
    }

    public void OpenFolder(string folderPath)
    {
        IOUtil.OpenFolder(folderPath);
    }
}
