/*
 * Dialog window that loads its XAML layout when constructed and lets callers place any control
 * inside its ContentControl named "Body".
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.UI.Desktop.Dialogs;

public partial class SettingsSectionDialog : Window
{
    public SettingsSectionDialog()
    {
        InitializeComponent();
    }

    public void SetBody(Control content)
    {
        var body = this.FindControl<ContentControl>("Body");
        // Without a ContentControl named "Body", the given content is dropped.
        if (body is not null)
            body.Content = content;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
