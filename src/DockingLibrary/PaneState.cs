namespace DockingLibrary
{
    /// <summary>
    /// Where a pane stands in its DockManager. The numbers are stored in the program's settings.
    /// </summary>
    public enum PaneState
    {
        /// <summary>Not shown yet: the pane is in no part of the manager.</summary>
        Hidden = 0,
        /// <summary>Only a button on the side strip; the pane slides over the centre while open.</summary>
        AutoHide = 1,
        /// <summary>Docked in its side column beside the centre documents.</summary>
        DockableSecond = 2
    }
}
