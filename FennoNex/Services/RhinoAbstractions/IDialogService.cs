namespace FennoNex.Services.RhinoAbstractions;

/// <summary>
/// Message boxes and shell actions; <see cref="RhinoDialogService"/> shows them through Rhino.
/// </summary>
public interface IDialogService
{
    void ShowMessage(string message, string title);
    void ShowError(string message, string title);
    bool ShowYesNoQuestion(string message, string title);
    bool? ShowYesNoCancelQuestion(string message, string title);
    void ShowWarning(string message, string title);
    void OpenUrl(string url);
    void OpenFolder(string folderPath);
}
