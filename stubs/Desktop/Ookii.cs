// Stand-in for Ookii.Dialogs.Wpf (not served here): the folder picker, handing on to WPF's own OpenFolderDialog.
namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
  public string Description { get; set; } = "";
  public bool ShowNewFolderButton { get; set; } = true;
  public string SelectedPath { get; set; } = "";

  public bool? ShowDialog()
  {
    var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Description, FolderName = SelectedPath };
    var result = dialog.ShowDialog();
    if (result == true) SelectedPath = dialog.FolderName;
    return result;
  }
}
