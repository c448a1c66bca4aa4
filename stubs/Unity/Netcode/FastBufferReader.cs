// Stand-in for Unity.Netcode.FastBufferReader: real little-endian reads from a copy of the bytes given.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferReader : IDisposable
    {
        // The bytes and the read position live here, so every copy of the struct reads on from the same place.
        private sealed class Buffer
        {
            public byte[] Data;
            public int Position;
        }

        private readonly Buffer buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
            : this(new ArraySegment<byte>(buffer), allocator, length, offset)
        {
        }

        /// <summary>
        /// The allocator is ignored in this stub, which always copies the bytes into a managed
        /// array, unlike Unity, which copies them into native memory taken from that allocator.
        /// </summary>
        public FastBufferReader(ArraySegment<byte> buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (offset < 0 || offset > buffer.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            if (length < 0) length = buffer.Count - offset;
            if (length > buffer.Count - offset) throw new ArgumentOutOfRangeException(nameof(length));
            this.buffer = new Buffer { Data = buffer.AsSpan(offset, length).ToArray() };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.Written, allocator, length, offset)
        {
        }

        public int Length => Live.Data.Length;
        public int Position => Live.Position;

        public void Dispose()
        {
            if (buffer != null) buffer.Data = null;
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            value = ReadAt<T>(Take(Unsafe.SizeOf<T>()));
        }

        /// <summary>An int element count, then the elements.</summary>
        public void ReadValueSafe<T>(out T[] array, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            int count = ReadAt<int>(Peek(4));
            int size = Unsafe.SizeOf<T>();
            if (count < 0 || (long)count * size > Live.Data.Length - Live.Position - 4)
                throw new OverflowException("Reading past the end of the buffer.");
            Take(4);
            ReadOnlySpan<byte> span = Take(count * size);
            array = new T[count];
            for (int i = 0; i < count; i++) array[i] = ReadAt<T>(span.Slice(i * size, size));
        }

        /// <summary>A uint character count, then each character as two bytes, or one when
        /// <paramref name="oneByteChars"/> is set.</summary>
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint count = ReadAt<uint>(Peek(4));
            int size = oneByteChars ? 1 : 2;
            if ((long)count * size > Live.Data.Length - Live.Position - 4)
                throw new OverflowException("Reading past the end of the buffer.");
            Take(4);
            ReadOnlySpan<byte> span = Take((int)count * size);
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)span[i] : (char)ReadAt<ushort>(span.Slice(i * 2, 2));
            s = new string(chars);
        }

        private static T ReadAt<T>(ReadOnlySpan<byte> span) where T : unmanaged
        {
            if (BitConverter.IsLittleEndian) return MemoryMarshal.Read<T>(span);
            Span<byte> copy = stackalloc byte[span.Length];
            span.CopyTo(copy);
            copy.Reverse();
            return MemoryMarshal.Read<T>(copy);
        }

        private Buffer Live
        {
            get
            {
                if (buffer == null) throw new InvalidOperationException("The reader was never created.");
                if (buffer.Data == null) throw new ObjectDisposedException(nameof(FastBufferReader));
                return buffer;
            }
        }

        // The next count bytes, without moving on.
        private ReadOnlySpan<byte> Peek(int count)
        {
            Buffer b = Live;
            if (count > b.Data.Length - b.Position) throw new OverflowException("Reading past the end of the buffer.");
            return b.Data.AsSpan(b.Position, count);
        }

        // The next count bytes, moving on past them.
        private ReadOnlySpan<byte> Take(int count)
        {
            ReadOnlySpan<byte> span = Peek(count);
            Live.Position += count;
            return span;
        }
    }
}
