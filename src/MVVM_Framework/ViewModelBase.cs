namespace MVVM_Framework
{
    /// <summary>
    /// Base of the view models behind the program's views and windows.
    /// </summary>
    public abstract class ViewModelBase : BindableBase
    {
    }
}
