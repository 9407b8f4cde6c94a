/*
 * Scrolls each newly added item of the attached ItemsControl into view. On attach it subscribes to
 * the control's item collection change notifications, and on detach it unsubscribes. In between,
 * every Add notification looks up the generated container at the new index and asks it to bring
 * itself into view.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace DiagramDesigner.Functionality
{
    public class BringNewItemIntoViewBehavior : Behavior<ItemsControl>
    {
        private INotifyCollectionChanged notifier;

        protected override void OnAttached()
        {
            base.OnAttached();
            notifier = (INotifyCollectionChanged)base.AssociatedObject.Items;
            notifier.CollectionChanged += ItemsControl_CollectionChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            notifier.CollectionChanged -= ItemsControl_CollectionChanged;
        }

        private void ItemsControl_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    int index = e.NewStartingIndex;
                    // ContainerFromIndex returns null when no container exists yet for that index,
                    // and the null-conditional call then does nothing.
                    DependencyObject container = base.AssociatedObject.ItemContainerGenerator.ContainerFromIndex(index);
                    FrameworkElement fe = (FrameworkElement)container;
                    fe?.BringIntoView();
                    break;
                default:
                    break;
            }
        }
    }
}
