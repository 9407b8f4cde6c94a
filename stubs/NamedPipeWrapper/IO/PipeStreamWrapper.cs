// Stand-in for the NamedPipeWrapper library: only the members this program uses.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace NamedPipeWrapper.IO
{
  /// <summary>
  /// Sends objects over a pipe: each message is its length (4 bytes, network order) and then the
  /// object in binary serialization, so any [Serializable] type (string included) can be sent.
  /// </summary>
  internal class PipeStreamWrapper<TRead, TWrite>
    where TRead : class
    where TWrite : class
  {
    private readonly Stream _stream;
    private readonly BinaryFormatter _formatter = new BinaryFormatter();

    public PipeStreamWrapper(Stream stream)
    {
      _stream = stream;
    }

    /// <summary>
    /// Blocks until a whole message has come, and returns false when the other side closed the pipe.
    /// </summary>
    public bool TryReadObject(out TRead value)
    {
      value = null;
      var lengthBytes = new byte[4];
      if (!ReadExactly(lengthBytes, true))
        return false;
      int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(lengthBytes, 0));
      if (length < 0)
        throw new InvalidDataException("Bad message length " + length + ".");
      var data = new byte[length];
      if (!ReadExactly(data, false))
        return false;
      using (var memory = new MemoryStream(data))
      {
        value = (TRead)_formatter.Deserialize(memory);
      }
      return true;
    }

    public void WriteObject(TWrite value)
    {
      byte[] data;
      using (var memory = new MemoryStream())
      {
        _formatter.Serialize(memory, value);
        data = memory.ToArray();
      }
      byte[] lengthBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length));
      _stream.Write(lengthBytes, 0, lengthBytes.Length);
      _stream.Write(data, 0, data.Length);
      _stream.Flush();
    }

    private bool ReadExactly(byte[] buffer, bool endAllowed)
    {
      int offset = 0;
      while (offset < buffer.Length)
      {
        int read = _stream.Read(buffer, offset, buffer.Length - offset);
        if (read == 0)
        {
          if (offset == 0 && endAllowed)
            return false;
          throw new EndOfStreamException("The pipe closed inside a message.");
        }
        offset += read;
      }
      return true;
    }
  }
}
