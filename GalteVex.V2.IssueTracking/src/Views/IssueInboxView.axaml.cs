using Avalonia.Controls;
using GalteVex.V2.IssueTracking.Services;
using GalteVex.V2.IssueTracking.ViewModels;

namespace GalteVex.V2.IssueTracking.Views;

public partial class IssueInboxView : UserControl
{
    public IssueInboxView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only a picked row reaches <see cref="IssueInboxViewModel.Selected"/>: the list loses its selection
    /// each time the inbox reloads (opening an unread issue reloads it), and the open issue stays.
    /// </summary>
    private void OnIssueListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is IssueInboxViewModel vm && ((ListBox)sender!).SelectedItem is IssueListItem item)
            vm.Selected = item;
    }
}
