// Stand-in for the System.Windows.Interactivity library: only the members this program uses.
namespace System.Windows.Interactivity
{
    /// <summary>
    /// Behaviour attached to one object of type T: Attach calls OnAttached, Detach OnDetaching.
    /// </summary>
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }
}
