// Stand-in for SukiUI's XAML namespace: the parts write xmlns:suki="https://github.com/kikipoulet/SukiUI".
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Controls")]
