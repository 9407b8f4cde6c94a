namespace DiagramDesigner.Models
{
  public enum CurrentRunMode
  {
    CR_IDLE = 0,
    CR_RUN = 1,
    CR_PAUSED = 2,
    CR_STOP = 3,
    CR_RUNDEBUG = 4,
    CR_RUNSTEPINTO = 5,
    CR_RUNSTEPOVER = 6,
    CR_SETBREAKPOINTS = 7,
    CR_PAUSEBREAKPOINT = 8,
    /// <summary>
    /// Capture and selector modes start at 101; gaps such as 102 and 105 are unassigned.
    /// </summary>
    CR_STARTCAPTURE = 101,
    CR_STARTIMAGECAPTURE = 103,
    CR_STARTOCRCAPTURE = 104,
    CR_HIGHLIGHTSELECTOR = 107,
    CR_VERIFYSELECTOR = 108,
    CR_HIGHLIGHTSELECTORFAST = 109,
    CR_HIGHLIGHTPOINT = 110,
    CR_CAPTUREPOINT = 111,
    /// <summary>
    /// Command requests use the 200 range.
    /// </summary>
    CR_INVOKEPSCOMMAND = 200,
    CR_GETINTELLISENCE = 201,
    /// <summary>
    /// CR_UNKNOWN is 1000, clear of every other range.
    /// </summary>
    CR_UNKNOWN = 1000,
  }

  public enum ImageBlockType
  {
    NoImage = 0,
    LeftImage = 1,
    TopImage = 2,
    OnlyImage = 3,
    TopImageDock = 4,
    TopImageDockSmall = 5,
  }

  /// <summary>
  /// Where the blocks will run (Settings.WorkModeBlocks); the Linux modes hide the blocks that
  /// Linux cannot run.
  /// </summary>
  public enum ERunningMode
  {
    Windows = 0,
    LinuxHeadless = 1,
    LinuxUI = 2,
  }

  /// <summary>
  /// Tabs of the project properties window; the debug parameters are on the settings tab.
  /// </summary>
  public enum ProjectPropertyTabEnum
  {
    Debug = 2,
  }
}
