/*
 * Holds the issue report dialog's inputs; the toolkit generates a change-notifying public property
 * from each attributed field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FennoNex.Dialogs
{
    public partial class IssueReportDialogVM : ObservableObject
    {
        [ObservableProperty]
        private string _userErrorMessage;

        [ObservableProperty]
        private bool _uploadModelFile;
        [ObservableProperty]
        private string _description;
    }
}
