// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;

namespace NamedPipeWrapper
{
  /// <summary>
  /// Carries class constraints on TRead and TWrite, so value types cannot be used as message types.
  /// </summary>
  public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection)
    where TRead : class
    where TWrite : class;

  public delegate void ConnectionExceptionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, Exception exception)
    where TRead : class
    where TWrite : class;

  public delegate void PipeExceptionEventHandler(Exception exception);
}
