// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using NamedPipeWrapper.Threading;

namespace NamedPipeWrapper
{
  /// <summary>
  /// Listens on a named pipe and takes any number of clients, each on a connection of its own.
  /// </summary>
  public class NamedPipeServer<TReadWrite>
    where TReadWrite : class
  {
    private readonly string _pipeName;
    private readonly List<NamedPipeConnection<TReadWrite, TReadWrite>> _connections = new List<NamedPipeConnection<TReadWrite, TReadWrite>>();
    private CancellationTokenSource _stop;
    private NamedPipeServerStream _waiting;

    public NamedPipeServer(string pipeName)
    {
      _pipeName = pipeName;
    }

    /// <summary>
    /// Raised on a background thread for each message that a client sends.
    /// </summary>
    public event ConnectionMessageEventHandler<TReadWrite, TReadWrite> ClientMessage;

    public void Start()
    {
      if (_stop != null)
        return;
      _stop = new CancellationTokenSource();
      var token = _stop.Token;
      new Worker().DoWork(() => Listen(token));
    }

    /// <summary>
    /// Stops listening and closes every client connection.
    /// </summary>
    public void Stop()
    {
      _stop?.Cancel();
      _stop = null;
      // Closing the waiting pipe at once keeps a client from connecting to it after Stop.
      Interlocked.Exchange(ref _waiting, null)?.Dispose();
      NamedPipeConnection<TReadWrite, TReadWrite>[] connections;
      lock (_connections)
      {
        connections = _connections.ToArray();
        _connections.Clear();
      }
      foreach (var connection in connections)
        connection.Close();
    }

    private void Listen(CancellationToken token)
    {
      while (!token.IsCancellationRequested)
      {
        var stream = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
          PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _waiting = stream;
        try
        {
          stream.WaitForConnectionAsync(token).Wait();
        }
        catch (AggregateException) when (token.IsCancellationRequested)
        {
          stream.Dispose();
          return;
        }
        if (Interlocked.CompareExchange(ref _waiting, null, stream) != stream)
        {
          // Stop closed this pipe while a client came in: that client is not served.
          stream.Dispose();
          return;
        }

        var connection = new NamedPipeConnection<TReadWrite, TReadWrite>(stream);
        connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
        connection.Disconnected += c =>
        {
          lock (_connections) _connections.Remove(c);
        };
        lock (_connections) _connections.Add(connection);
        connection.Open();
      }
    }
  }
}
