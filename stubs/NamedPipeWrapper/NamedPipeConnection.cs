// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using NamedPipeWrapper.IO;
using NamedPipeWrapper.Threading;

namespace NamedPipeWrapper
{
  public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
    where TRead : class
    where TWrite : class;

  /// <summary>
  /// One open pipe between a server and a client. Messages are read on a background thread (the
  /// handlers run there) and written, in the order pushed, by another.
  /// </summary>
  public class NamedPipeConnection<TRead, TWrite>
    where TRead : class
    where TWrite : class
  {
    private readonly PipeStream _stream;
    private readonly PipeStreamWrapper<TRead, TWrite> _wrapper;
    private readonly BlockingCollection<TWrite> _writeQueue = new BlockingCollection<TWrite>();
    private int _closed;

    internal NamedPipeConnection(PipeStream stream)
    {
      _stream = stream;
      _wrapper = new PipeStreamWrapper<TRead, TWrite>(stream);
    }

    public bool IsConnected => _closed == 0 && _stream.IsConnected;

    internal event ConnectionEventHandler<TRead, TWrite> Disconnected;
    internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

    internal void Open()
    {
      var reader = new Worker();
      reader.Succeeded += Close;
      reader.Error += exception => Close();
      reader.DoWork(ReadMessages);

      var writer = new Worker();
      writer.Succeeded += Close;
      writer.Error += exception => Close();
      writer.DoWork(WriteMessages);
    }

    /// <summary>
    /// Queues the message; it is sent while the connection stays open.
    /// </summary>
    public void PushMessage(TWrite message)
    {
      try
      {
        _writeQueue.Add(message);
      }
      catch (InvalidOperationException)
      {
        // The connection is closed: the queue takes no more messages.
      }
    }

    public void Close()
    {
      if (Interlocked.Exchange(ref _closed, 1) != 0)
        return;
      _writeQueue.CompleteAdding();
      _stream.Dispose();
      Disconnected?.Invoke(this);
    }

    private void ReadMessages()
    {
      while (_closed == 0 && _wrapper.TryReadObject(out TRead message))
      {
        ReceiveMessage?.Invoke(this, message);
      }
    }

    private void WriteMessages()
    {
      foreach (var message in _writeQueue.GetConsumingEnumerable())
      {
        _wrapper.WriteObject(message);
      }
    }
  }
}
