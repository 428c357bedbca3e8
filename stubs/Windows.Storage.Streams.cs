// Stand-in for the Windows Runtime's buffers (Windows.Storage.Streams.IBuffer with the AsBuffer/ToArray extensions
// of System.Runtime.InteropServices.WindowsRuntime): a buffer holds a byte array.
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ArrayBuffer : IBuffer
    {
        internal ArrayBuffer(byte[] _bytes)
        {
            Bytes = _bytes;
        }

        internal byte[] Bytes { get; }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] _source)
        {
            return new ArrayBuffer(_source);
        }

        public static byte[] ToArray(this IBuffer _source)
        {
            return (byte[])((ArrayBuffer)_source).Bytes.Clone();
        }
    }
}

namespace Windows.Storage.Streams
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Threading.Tasks;

    public interface IInputStream : IDisposable
    {
    }

    public interface IOutputStream : IDisposable
    {
    }

    /// <summary>
    /// The two directions of a device or socket connection: Read waits at most the channel's own timeout and gives 0
    /// when nothing came; both throw once the channel is closed.
    /// </summary>
    internal abstract class ByteChannel : IInputStream, IOutputStream
    {
        internal abstract int Read(byte[] _buffer);

        internal abstract void Write(byte[] _data);

        public abstract void Dispose();
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
        ReadAhead = 2
    }

    /// <summary>
    /// Loads bytes from an input stream into its buffer; ReadByte takes them out in order.
    /// </summary>
    public class DataReader : IDisposable
    {
        private readonly ByteChannel m_Channel;
        private readonly Queue<byte> m_Buffer = new Queue<byte>();
        private volatile bool m_Disposed;

        public DataReader(IInputStream _inputStream)
        {
            m_Channel = (ByteChannel)_inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        public uint UnconsumedBufferLength
        {
            get { lock (m_Buffer) return (uint)m_Buffer.Count; }
        }

        /// <summary>
        /// Loads up to _count bytes: with Partial it returns after the first read that brought bytes or after the
        /// stream's timeout, otherwise only when all _count bytes came.
        /// </summary>
        public Task<uint> LoadAsync(uint _count)
        {
            uint loaded = 0;
            byte[] chunk = new byte[Math.Max(_count, 4096)];
            do
            {
                if (m_Disposed)
                    throw new ObjectDisposedException(nameof(DataReader));
                int read = m_Channel.Read(chunk);
                lock (m_Buffer)
                    for (int i = 0; i < read; i++)
                        m_Buffer.Enqueue(chunk[i]);
                loaded += (uint)read;
                if (InputStreamOptions == InputStreamOptions.Partial)
                    break;
            } while (loaded < _count);
            return Task.FromResult(loaded);
        }

        public byte ReadByte()
        {
            lock (m_Buffer)
            {
                if (m_Buffer.Count == 0)
                    throw new InvalidOperationException("no byte loaded");
                return m_Buffer.Dequeue();
            }
        }

        public void Dispose()
        {
            m_Disposed = true;
        }
    }

    /// <summary>
    /// Collects bytes; StoreAsync sends them down the output stream.
    /// </summary>
    public class DataWriter : IDisposable
    {
        private readonly ByteChannel m_Channel;
        private readonly List<byte> m_Buffer = new List<byte>();

        public DataWriter(IOutputStream _outputStream)
        {
            m_Channel = (ByteChannel)_outputStream;
        }

        public void WriteBytes(byte[] _value)
        {
            lock (m_Buffer)
                m_Buffer.AddRange(_value);
        }

        public Task<uint> StoreAsync()
        {
            byte[] data;
            lock (m_Buffer)
            {
                data = m_Buffer.ToArray();
                m_Buffer.Clear();
            }
            m_Channel.Write(data);
            return Task.FromResult((uint)data.Length);
        }

        public void Dispose()
        {
        }
    }
}
