// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;
using System.Threading;

namespace NamedPipeWrapper.Threading
{
  /// <summary>
  /// Runs one piece of work on a background thread and reports how it ended.
  /// </summary>
  internal class Worker
  {
    public event WorkerSucceededEventHandler Succeeded;
    public event WorkerExceptionEventHandler Error;

    public void DoWork(Action action)
    {
      var thread = new Thread(() =>
      {
        try
        {
          action();
        }
        catch (Exception e)
        {
          Error?.Invoke(e);
          return;
        }
        Succeeded?.Invoke();
      });
      thread.IsBackground = true;
      thread.Start();
    }
  }
}
