// Stand-in for DynamicDataDisplay's XAML namespace mapping: the views declare xmlns:d3="http://research.microsoft.com/DynamicDataDisplay/1.0".
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]
