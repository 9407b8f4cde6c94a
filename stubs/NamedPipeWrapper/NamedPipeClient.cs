// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;
using System.IO.Pipes;
using System.Threading;
using NamedPipeWrapper.Threading;

namespace NamedPipeWrapper
{
  /// <summary>
  /// Connects to a named pipe server (on serverName, "." for this machine), trying until the
  /// server is there, and with AutoReconnect connects again when the server goes away.
  /// </summary>
  public class NamedPipeClient<TReadWrite>
    where TReadWrite : class
  {
    private const int RetryMilliseconds = 200;

    private readonly string _pipeName;
    private readonly string _serverName;
    private readonly ManualResetEvent _connected = new ManualResetEvent(false);
    private NamedPipeConnection<TReadWrite, TReadWrite> _connection;
    private CancellationTokenSource _stop;

    public NamedPipeClient(string pipeName, string serverName)
    {
      _pipeName = pipeName;
      _serverName = serverName;
    }

    public bool AutoReconnect { get; set; }

    public bool IsConnected => _connection?.IsConnected == true;

    /// <summary>
    /// Raised on a background thread for each message that the server sends.
    /// </summary>
    public event ConnectionMessageEventHandler<TReadWrite, TReadWrite> ServerMessage;

    public void Start()
    {
      if (_stop != null)
        return;
      _stop = new CancellationTokenSource();
      Connect(_stop.Token);
    }

    /// <summary>
    /// Blocks until the client is connected or the time has passed.
    /// </summary>
    public void WaitForConnection(int millisecondsTimeout)
    {
      _connected.WaitOne(millisecondsTimeout);
    }

    /// <summary>
    /// Sends the message to the server; while not connected it is dropped.
    /// </summary>
    public void PushMessage(TReadWrite message)
    {
      _connection?.PushMessage(message);
    }

    public void Stop()
    {
      _stop?.Cancel();
      _stop = null;
      _connection?.Close();
    }

    private void Connect(CancellationToken token)
    {
      new Worker().DoWork(() =>
      {
        NamedPipeClientStream stream;
        while (true)
        {
          stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
          try
          {
            stream.ConnectAsync(token).Wait();
            break;
          }
          catch (AggregateException)
          {
            // A server that is just closing refuses the connection: try again a little later.
            stream.Dispose();
            if (token.WaitHandle.WaitOne(RetryMilliseconds))
              return;
          }
        }

        var connection = new NamedPipeConnection<TReadWrite, TReadWrite>(stream);
        connection.ReceiveMessage += (c, message) => ServerMessage?.Invoke(c, message);
        connection.Disconnected += c =>
        {
          _connected.Reset();
          if (AutoReconnect && !token.IsCancellationRequested)
            Connect(token);
        };
        _connection = connection;
        connection.Open();
        _connected.Set();
        if (token.IsCancellationRequested)
          connection.Close();
      });
    }
  }
}
