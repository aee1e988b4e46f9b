using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalteVex.V2.Academy.ViewModels;

namespace GalteVex.V2.Academy.UI.Desktop.Views;

/// <summary>
/// Academy operations panel: profile picker, Add / Edit / Delete lifecycle (create name +
/// difficulty band; rename + change band; delete with an inline confirm). Code-behind fires the
/// VM's Load command whenever the view is loaded.
/// </summary>
public partial class AcademyView : UserControl
{
    internal ComboBox ProfilePicker;
    internal Button AddProfileButton;
    internal Button EditProfileButton;
    internal Button DeleteProfileButton;
    internal Button ConfirmDeleteButton;
    internal TextBox ProfileNameBox;
    internal ComboBox ProfileBandPicker;
    internal Button SaveProfileButton;
    internal Button CancelProfileEditButton;

    public AcademyView()
    {
        InitializeComponent(true);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        if (DataContext is AcademyViewModel vm && vm.LoadCommand.CanExecute(null))
        {
            vm.LoadCommand.Execute(null);
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        ProfilePicker = nameScope?.Find<global::Avalonia.Controls.ComboBox>("ProfilePicker");
        AddProfileButton = nameScope?.Find<global::Avalonia.Controls.Button>("AddProfileButton");
        EditProfileButton = nameScope?.Find<global::Avalonia.Controls.Button>("EditProfileButton");
        DeleteProfileButton = nameScope?.Find<global::Avalonia.Controls.Button>("DeleteProfileButton");
        ConfirmDeleteButton = nameScope?.Find<global::Avalonia.Controls.Button>("ConfirmDeleteButton");
        ProfileNameBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("ProfileNameBox");
        ProfileBandPicker = nameScope?.Find<global::Avalonia.Controls.ComboBox>("ProfileBandPicker");
        SaveProfileButton = nameScope?.Find<global::Avalonia.Controls.Button>("SaveProfileButton");
        CancelProfileEditButton = nameScope?.Find<global::Avalonia.Controls.Button>("CancelProfileEditButton");
    }
}
