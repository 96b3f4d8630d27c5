// Stand-in for the SVGImage control of the DotNetProjects.SVGImage package (not served here):
// an empty control that takes the size and transform the widget's XAML sets.
using System.Windows.Controls;

namespace SVGImage.SVG;

public class SVGImage : Control
{
}
