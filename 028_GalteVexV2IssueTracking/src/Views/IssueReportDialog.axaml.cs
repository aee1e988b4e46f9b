using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.IssueTracking.Views;

public class IssueReportDialog : Window
{
    public IssueReportDialog()
    {
        AvaloniaXamlLoader.Load(this);

        var view = this.FindControl<IssueReportView>("View");
        if (view != null)
        {
            view.RequestClose = Close;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        
        var nameScope = this.FindNameScope();
        View = nameScope != null ? nameScope.Find<IssueReportView>("View") : default;
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::GalteVex.V2.IssueTracking.Views.IssueReportView View;
}
