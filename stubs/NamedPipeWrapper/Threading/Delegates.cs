// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;

namespace NamedPipeWrapper.Threading
{
  internal delegate void WorkerExceptionEventHandler(Exception exception);

  /// <summary>
  /// Takes no arguments; success carries no result, unlike the exception handler.
  /// </summary>
  internal delegate void WorkerSucceededEventHandler();
}
