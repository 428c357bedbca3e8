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
