/*
 * Code-behind for a modal window bound to the view model it is given; the buttons only set
 * DialogResult, true for send and false for cancel, and leave the caller to act on it.
 */
using System.Windows;

namespace FennoNex.Dialogs
{
    public partial class IssueReportDialog : RhinoWindow
    {
        public IssueReportDialog(IssueReportDialogVM datacontext)
        {
            InitializeComponent();
            DataContext = datacontext;
        }

        private void SendIssueReport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
