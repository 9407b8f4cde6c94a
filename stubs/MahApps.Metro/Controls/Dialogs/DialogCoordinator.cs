// Stand-in for the MahApps.Metro library: only the members this program uses.
namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// Shows the library's dialogs for a view model.
    /// </summary>
    public interface IDialogCoordinator
    {
    }

    /// <summary>
    /// The shared dialog coordinator.
    /// </summary>
    public class DialogCoordinator : IDialogCoordinator
    {
        /// <summary>
        /// The one instance that view models use.
        /// </summary>
        public static readonly IDialogCoordinator Instance = new DialogCoordinator();
    }

    /// <summary>
    /// The buttons that a message dialog shows.
    /// </summary>
    public enum MessageDialogStyle
    {
    }
}
