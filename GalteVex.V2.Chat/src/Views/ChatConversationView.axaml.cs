/*
 * Code-behind for the conversation view that loads its XAML and passes composer text edits and
 * dropped files to the view model. It does this only when the DataContext is a
 * ChatConversationViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GalteVex.V2.Chat.ViewModels;
namespace GalteVex.V2.Chat.Views;
public partial class ChatConversationView : UserControl
{
    public ChatConversationView()
    {
        // Loading the XAML first puts the named composer into the tree, so FindControl can find
        // it.
        AvaloniaXamlLoader.Load(this);
        var composer = this.FindControl<TextBox>("PART_Composer");
        if (composer is not null)
        {
            composer.TextChanged += async (_, _) =>
            {
                // DataContext is checked on each change, so edits reach whichever view model is
                // current.
                if (DataContext is ChatConversationViewModel vm) await vm.OnComposerTextChangedAsync();
            };
        }
        // Drop handler registered on the user control itself.
        AddHandler(DragDrop.DropEvent, OnDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not ChatConversationViewModel vm) return;
        // A null data transfer or a drop without files leaves items null, and the drop is ignored.
        var items = e.DataTransfer?.TryGetFiles();
        if (items is null) return;
        foreach (var item in items)
        {
            // Files are handled one at a time in order, and an exception from one file does not
            // stop the rest.
            try { await vm.OnFileDroppedAsync(item); }
            catch { }
        }
    }
}
