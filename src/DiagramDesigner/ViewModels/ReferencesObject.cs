/*
 * Persisted project references, stored as a plain list of strings.
 */
using System.Collections.Generic;

namespace DiagramDesigner.ViewModels
{
	internal class ReferencesObject
	{
		public List<string> Items { get; set; } = new List<string>();
	}
}
