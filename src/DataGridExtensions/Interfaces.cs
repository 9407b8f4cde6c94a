/*
 * Contracts for grid column filtering and grid services. A factory builds a filter from some
 * content, and the filter's IsMatch tests values. A provider raises per-column visibility, width
 * and order events, and a locator resolves a resource key for an element.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DataGridExtensions
{
  public interface IContentFilter
  {
    bool IsMatch(object value);
  }

  public interface IContentFilterFactory
  {
    IContentFilter Create(object content);
  }

  public interface IDataGridEventsProvider
  {
    event EventHandler<DataGridColumnEventArgs> ColumnVisibilityChanged;
    event EventHandler<DataGridColumnEventArgs> ColumnActualWidthChanged;
    event EventHandler<DataGridColumnEventArgs> ColumnDisplayIndexChanged;
  }

  public interface IResourceLocator
  {
    object FindResource(FrameworkElement target, object resourceKey);
  }
}
