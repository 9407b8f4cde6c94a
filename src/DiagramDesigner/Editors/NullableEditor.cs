/*
 * Generic editor base for a nullable value of struct type T.
 */
using System.Windows;

namespace DiagramDesigner.Editors
{
    public class NullableEditor<T>: EditorBase<T?> where T: struct
    {
    }
}
