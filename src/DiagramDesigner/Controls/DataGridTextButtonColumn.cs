/*
 * Shows each DiagramProperty row of a DataGrid as text in a TextBlock, or as a Button labelled
 * with its type when that type is "Array", and edits the value in a TextBox. The five font and
 * foreground properties are TextElement properties with this column added as an owner, so they
 * take part in property inheritance. A change to any of them, or to ButtonTemplate, goes through
 * NotifyPropertyChangeForRefreshContent to the column's NotifyPropertyChanged, and the DataGrid
 * then calls RefreshCellContent on each cell. RefreshCellContent copies only values that were
 * actually set onto the live cell content. Editing follows the DataGrid cycle:
 * GenerateEditingElement builds the TextBox, then PrepareCellForEdit focuses it and places the
 * caret or selection.
 */
using DiagramDesigner.Models;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DiagramDesigner.Controls
{
    internal class DataGridTextButtonColumn : DataGridBoundColumn
    {
        /// <summary>
        /// The five font and brush fields reuse the TextElement properties through AddOwner in the
        /// static constructor, while ButtonTemplateProperty is registered as a new property there.
        /// </summary>
        public static readonly DependencyProperty FontFamilyProperty;
        public static readonly DependencyProperty FontSizeProperty;
        public static readonly DependencyProperty FontStyleProperty;
        public static readonly DependencyProperty FontWeightProperty;
        public static readonly DependencyProperty ForegroundProperty;
        public static readonly DependencyProperty ButtonTemplateProperty;

        /// <summary>
        /// Each added owner keeps the system message font and the control text brush as defaults
        /// and keeps the Inherits flag, so a column property that is never set takes its value from
        /// the DataGrid. Every property here, ButtonTemplate included, reports its changes through
        /// NotifyPropertyChangeForRefreshContent.
        /// </summary>
        static DataGridTextButtonColumn()
        {
            FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
            FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
            FontStyleProperty = TextElement.FontStyleProperty.AddOwner(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(SystemFonts.MessageFontStyle, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
            FontWeightProperty = TextElement.FontWeightProperty.AddOwner(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(SystemFonts.MessageFontWeight, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
            ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));

            ButtonTemplateProperty = DependencyProperty.Register("ButtonTemplate", typeof(DataTemplate), typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(null, NotifyPropertyChangeForRefreshContent));
            // Overriding the style metadata makes ElementStyle and EditingElementStyle start with
            // the shared default styles below instead of null.
            DataGridBoundColumn.ElementStyleProperty.OverrideMetadata(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(DefaultElementStyle));
            DataGridBoundColumn.EditingElementStyleProperty.OverrideMetadata(typeof(DataGridTextButtonColumn), new FrameworkPropertyMetadata(DefaultEditingElementStyle));
        }

        /// <summary>
        /// The style is built once on first read and sealed, so one instance can be shared by every
        /// column and cell; it gives the TextBlock a margin of 2 on the left and right.
        /// </summary>
        public static Style DefaultElementStyle
        {
            get
            {
                if (_defaultElementStyle == null)
                {
                    Style newStyle = new Style(typeof(TextBlock));
                    newStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0)));
                    newStyle.Seal();
                    _defaultElementStyle = newStyle;
                }
                return _defaultElementStyle;
            }
        }

        /// <summary>
        /// The style is built lazily and sealed in the same way as the element style; zero border
        /// and padding mean the TextBox draws no frame or inset of its own inside the cell.
        /// </summary>
        public static Style DefaultEditingElementStyle
        {
            get
            {
                if (_defaultEditingElementStyle == null)
                {
                    Style newStyle = new Style(typeof(TextBox));
                    newStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                    newStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
                    newStyle.Seal();
                    _defaultEditingElementStyle = newStyle;
                }
                return _defaultEditingElementStyle;
            }
        }

        /// <summary>
        /// Only DiagramProperty items get content; for any other data item null is returned and the
        /// cell stays empty. The text path copies non-default font settings, applies ElementStyle
        /// (isEditing is false here), and then binds Text to the column's Binding.
        /// </summary>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if(dataItem is DiagramProperty diagramProperty)
            {
                _cell = cell;

                // remove before adding, since delegated behaviour pushes multiple events
                diagramProperty.PropertyChanged -= OnPropertyChanged;
                diagramProperty.PropertyChanged += OnPropertyChanged;

                // The comparison is an exact, case-sensitive string match on the Type value at the
                // moment the element is generated, and it puts the Type text on the Button instead
                // of the bound value.
                if (diagramProperty.Type == "Array")
                {
                    var button = new Button();
                    button.Content = diagramProperty.Type;
                    return button;
                }
                else
                {
                    var textBlock = new TextBlock();

                    SyncProperties(textBlock);
                    ApplyStyle(false, false, textBlock);
                    ApplyBinding(Binding, textBlock, TextBlock.TextProperty);

                    return textBlock;
                }
            }

            return null;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(DiagramProperty.Type) && sender is DiagramProperty diagramProperty && diagramProperty.Type == "Array")
            {
            }
        }

        /// <summary>
        /// A null binding clears the property's binding instead of being passed to SetBinding,
        /// which throws on null.
        /// </summary>
        private static void ApplyBinding(BindingBase binding, DependencyObject target, DependencyProperty property)
        {
            if (binding != null)
            {
                BindingOperations.SetBinding(target, property, binding);
            }
            else
            {
                BindingOperations.ClearBinding(target, property);
            }
        }

        /// <summary>
        /// When PickStyle returns null, the element's Style is left unset, so implicit styles still
        /// apply.
        /// </summary>
        private void ApplyStyle(bool isEditing, bool defaultToElementStyle, FrameworkElement element)
        {
            Style style = PickStyle(isEditing, defaultToElementStyle);
            if (style != null)
            {
                element.Style = style;
            }
        }

        /// <summary>
        /// Picks EditingElementStyle when editing and ElementStyle otherwise; a null editing style
        /// falls back to ElementStyle only when defaultToElementStyle is true, and both callers
        /// here pass false.
        /// </summary>
        private Style PickStyle(bool isEditing, bool defaultToElementStyle)
        {
            Style style = isEditing ? EditingElementStyle : ElementStyle;
            if (isEditing && defaultToElementStyle && style == null)
            {
                style = ElementStyle;
            }
            return style;
        }


        /// <summary>
        /// Unlike GenerateElement, this builds a TextBox for every data item, including Array rows.
        /// It applies EditingElementStyle and binds Text to the same Binding.
        /// </summary>
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            TextBox textBox = new TextBox();

            SyncProperties(textBox);
            ApplyStyle(true, false, textBox);
            ApplyBinding(Binding, textBox, TextBox.TextProperty);

            return textBox;
        }

        /// <summary>
        /// Each of the five font and brush values goes through its own SyncColumnProperty call,
        /// from the column to the element.
        /// </summary>
        private void SyncProperties(FrameworkElement e)
        {
            SyncColumnProperty(this, e, TextElement.FontFamilyProperty, FontFamilyProperty);
            SyncColumnProperty(this, e, TextElement.FontSizeProperty, FontSizeProperty);
            SyncColumnProperty(this, e, TextElement.FontStyleProperty, FontStyleProperty);
            SyncColumnProperty(this, e, TextElement.FontWeightProperty, FontWeightProperty);
            SyncColumnProperty(this, e, TextElement.ForegroundProperty, ForegroundProperty);
        }

        /// <summary>
        /// A column value that was never set (its base source is Default) is cleared on the content
        /// rather than copied, so the content inherits from the cell. Any other source, such as a
        /// local, style or inherited value, is copied. Returns true only when a value was copied.
        /// </summary>
        internal static bool SyncColumnProperty(DependencyObject column, DependencyObject content, DependencyProperty columnProperty, DependencyProperty contentProperty)
        {
            if (IsDefaultValue(column, columnProperty))
            {
                // In order to inherit properly, we must clear any propagated values.
                content.ClearValue(contentProperty);
                return false;
            }
            else
            {
                content.SetValue(contentProperty, column.GetValue(columnProperty));
                return true;
            }
        }

        /// <summary>
        /// Only the base value source is checked, so a value that is animated or coerced on top of
        /// a default base still counts as default.
        /// </summary>
        private static bool IsDefaultValue(DependencyObject d, DependencyProperty dp)
        {
            return (DependencyPropertyHelper.GetValueSource(d, dp).BaseValueSource == BaseValueSource.Default);
        }

        /// <summary>
        /// The DataGrid passes the cell and the name of the changed property, e.g. "FontSize" from
        /// e.Property.Name. Only a cell whose Content is a FrameworkElement gets that single
        /// property synced again, and other names such as ButtonTemplate go straight to the base
        /// call.
        /// </summary>
        protected override void RefreshCellContent(FrameworkElement element, string propertyName)
        {
            DataGridCell cell = element as DataGridCell;
            if (cell != null)
            {
                FrameworkElement content = cell.Content as FrameworkElement;
                if (content != null)
                {
                    switch (propertyName)
                    {
                        case "FontFamily":
                            SyncColumnProperty(this, content, TextElement.FontFamilyProperty, FontFamilyProperty);
                            break;
                        case "FontSize":
                            SyncColumnProperty(this, content, TextElement.FontSizeProperty, FontSizeProperty);
                            break;
                        case "FontStyle":
                            SyncColumnProperty(this, content, TextElement.FontStyleProperty, FontStyleProperty);
                            break;
                        case "FontWeight":
                            SyncColumnProperty(this, content, TextElement.FontWeightProperty, FontWeightProperty);
                            break;
                        case "Foreground":
                            SyncColumnProperty(this, content, TextElement.ForegroundProperty, ForegroundProperty);
                            break;
                    }
                }
            }
            base.RefreshCellContent(element, propertyName);
        }

        /// <summary>
        /// Returns the TextBox text as it was before any typed character replaced it; the DataGrid
        /// keeps this value and hands it to CancelCellEdit as uneditedValue. A non-TextBox editing
        /// element returns null.
        /// </summary>
        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            TextBox editBox = editingElement as TextBox;

            if (editBox != null)
            {
                editBox.Focus();

                // When beginning an edit, remember the initial value so CommitCellEdit can tell if it needs to commit
                string initialValue = editBox.Text;

                // When typing starts the edit, the typed text replaces the content and the caret
                // goes after it: typing "7" over "42" leaves "7" with the caret at index 1.
                if (editingEventArgs is TextCompositionEventArgs textArgs)
                {
                    string str = ConvertTextForEdit(textArgs.Text);
                    editBox.Text = str;
                    editBox.Select(str.Length, 0);
                }
                else if (!(editingEventArgs is MouseButtonEventArgs) || !PlaceCaretOnTextBox(editBox, Mouse.GetPosition(editBox)))
                {
                    // Reached when the edit starts neither from typing nor from a mouse click, or
                    // when a click does not land on a character.
                    editBox.SelectAll();
                }
                return initialValue;
            }

            return null;
        }

        /// <summary>
        /// A backspace character (\x0008) that starts an edit gives an empty box instead of
        /// inserting a control character; any other text is returned unchanged.
        /// </summary>
        private string ConvertTextForEdit(string s)
        {
            return s == "\x0008" ? string.Empty : s;
        }
        protected override void CancelCellEdit(FrameworkElement editingElement, object uneditedValue)
        {
            base.CancelCellEdit(editingElement, uneditedValue);
        }

        protected override bool CommitCellEdit(FrameworkElement editingElement)
        {
            return base.CommitCellEdit(editingElement);
        }

        /// <summary>
        /// With snapToText false, GetCharacterIndexFromPoint returns -1 when the point is not over
        /// a character, and the caller then falls back to SelectAll.
        /// </summary>
        private static bool PlaceCaretOnTextBox(TextBox textBox, Point position)
        {
            int charIndex = textBox.GetCharacterIndexFromPoint(position, false);
            if (charIndex >= 0)
            {
                textBox.Select(charIndex, 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The cast holds because this callback is attached only through metadata registered for
        /// this column type.
        /// </summary>
        private static void NotifyPropertyChangeForRefreshContent(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataGridTextButtonColumn)d).NotifyPropertyChanged(e.Property.Name);
        }

        /// <summary>
        /// FontSizeConverter lets XAML give the size with units, such as "12pt".
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(System.Windows.FontSizeConverter))]
        [Localizability(LocalizationCategory.None)]
        public double FontSize
        {
            get
            {
                return (double)GetValue(FontSizeProperty);
            }
            set
            {
                SetValue(FontSizeProperty, value);
            }
        }

        public FontFamily FontFamily
        {
            get
            {
                return (FontFamily)GetValue(FontFamilyProperty);
            }
            set
            {
                SetValue(FontFamilyProperty, value);
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                return (FontStyle)GetValue(FontStyleProperty);
            }
            set
            {
                SetValue(FontStyleProperty, value);
            }
        }

        public FontWeight FontWeight
        {
            get
            {
                return (FontWeight)GetValue(FontWeightProperty);
            }
            set
            {
                SetValue(FontWeightProperty, value);
            }
        }

        public Brush Foreground
        {
            get
            {
                return (Brush)GetValue(ForegroundProperty);
            }
            set
            {
                SetValue(ForegroundProperty, value);
            }
        }

        public DataTemplate ButtonTemplate
        {
            get
            {
                return (DataTemplate)GetValue(ButtonTemplateProperty);
            }
            set
            {
                SetValue(ButtonTemplateProperty, value);
            }
        }

        /// <summary>
        /// These are filled lazily by the two default-style getters and shared across all
        /// instances.
        /// </summary>
        private static Style _defaultElementStyle;
        private static Style _defaultEditingElementStyle;
        private DataGridCell _cell;
    }
}
