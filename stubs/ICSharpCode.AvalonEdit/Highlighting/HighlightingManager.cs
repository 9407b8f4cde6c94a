// Stand-in for the ICSharpCode.AvalonEdit library: only the members this program uses.
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>
    /// A syntax highlighting, known by its name.
    /// </summary>
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    /// <summary>
    /// The highlightings that editors can use, by name.
    /// </summary>
    public sealed class HighlightingManager
    {
        readonly Dictionary<string, IHighlightingDefinition> definitions = new Dictionary<string, IHighlightingDefinition>();

        HighlightingManager()
        {
            // The library ships a highlighting for the PowerShell code that the program edits.
            var powerShell = new HighlightingDefinition("PowerShell");
            definitions.Add(powerShell.Name, powerShell);
        }

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        /// <summary>
        /// The highlighting of that name, or null when there is none.
        /// </summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            return name != null && definitions.TryGetValue(name, out IHighlightingDefinition definition) ? definition : null;
        }

        sealed class HighlightingDefinition : IHighlightingDefinition
        {
            public HighlightingDefinition(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }
}
