// Stand-in for the Fluent.Ribbon library: only the members this program uses.
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]
