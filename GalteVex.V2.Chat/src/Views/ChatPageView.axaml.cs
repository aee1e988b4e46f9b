/*
 * Avalonia user control that asks its ChatPageViewModel data context to initialize asynchronously
 * once the control is attached to the visual tree.
 */
using Avalonia.Controls;
using GalteVex.V2.Chat.ViewModels;

namespace GalteVex.V2.Chat.Views;

public partial class ChatPageView : UserControl
{
    public ChatPageView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttached;
    }

    private async void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Nothing runs if the data context is unset or is another type.
        if (DataContext is ChatPageViewModel vm)
        {
            await vm.InitializeAsync();
        }
    }
}
