namespace System.IO
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads exactly the specified number of bytes from the stream.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="buffer">The buffer to read into.</param>
        /// <param name="offset">The offset in the buffer to read into.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <exception cref="IOException">If the stream ends before the requested number of bytes are read.</exception>
        public static void ReadExactly(this Stream stream, byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            // Read may return fewer bytes than requested, so the loop keeps going until count is
            // reached. A count of zero returns without reading.
            while (totalRead < count)
            {
                int bytesRead = stream.Read(buffer, offset + totalRead, count - totalRead);
                // Zero means end of stream. Bytes already read stay in the buffer when this
                // throws.
                if (bytesRead == 0)
                {
                    throw new IOException("unable to read required bytes");
                }
                totalRead += bytesRead;
            }
        }
    }
}
