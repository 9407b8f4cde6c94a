// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
