// Stand-in for the Xceed.Wpf.Toolkit library: only the members this program uses.
using System;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    /// <summary>
    /// Makes the editor element of one property; the grid uses it when the property's
    /// EditorAttribute names a type that implements it.
    /// </summary>
    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }

    public class PropertyGridEditorIntegerUpDown : UpDownBase<int?>
    {
        protected override int? Step(int? value, int direction) => (value ?? 0) + direction;
    }

    public class PropertyGridEditorLongUpDown : UpDownBase<long?>
    {
        protected override long? Step(long? value, int direction) => (value ?? 0) + direction;
    }

    public class PropertyGridEditorSingleUpDown : UpDownBase<float?>
    {
        protected override float? Step(float? value, int direction) => (value ?? 0) + direction;
    }

    public class PropertyGridEditorDoubleUpDown : UpDownBase<double?>
    {
        protected override double? Step(double? value, int direction) => (value ?? 0) + direction;
    }

    /// <summary>
    /// Up and Down step the date by one day.
    /// </summary>
    public class PropertyGridEditorDateTimeUpDown : UpDownBase<DateTime?>
    {
        protected override DateTime? Step(DateTime? value, int direction) => (value ?? DateTime.Today).AddDays(direction);
    }

    public class PropertyGridEditorTextBox : WatermarkTextBox
    {
    }

    public class PropertyGridEditorComboBox : ComboBox
    {
    }
}
