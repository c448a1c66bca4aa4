// Stand-in for Unity.Netcode.FastBufferWriter: real little-endian writes into a growable byte buffer.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // Picks the overload for primitive values; carries nothing.
        public struct ForPrimitives
        {
        }

        // The bytes live here, so every copy of the struct writes to the same buffer.
        private sealed class Buffer
        {
            public byte[] Data;
            public int Length;
            public int MaxSize;
        }

        private readonly Buffer buffer;

        /// <summary>Starts with room for <paramref name="size"/> bytes and grows up to
        /// <paramref name="maxSize"/>; a maxSize below size means it can't grow.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            buffer = new Buffer { Data = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        public int Length => Live.Length;

        public byte[] ToArray()
        {
            Buffer b = Live;
            byte[] copy = new byte[b.Length];
            Array.Copy(b.Data, copy, b.Length);
            return copy;
        }

        public void Dispose()
        {
            if (buffer != null) buffer.Data = null;
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            Span<byte> span = Reserve(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(span, in value);
            if (!BitConverter.IsLittleEndian) span.Reverse();
        }

        /// <summary>An int element count, then the elements.</summary>
        public void WriteValueSafe<T>(T[] array, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            int size = Unsafe.SizeOf<T>();
            Span<byte> span = Reserve(4 + array.Length * size);
            WriteAt(span, array.Length);
            for (int i = 0; i < array.Length; i++) WriteAt(span.Slice(4 + i * size, size), array[i]);
        }

        /// <summary>A uint character count, then each character as two bytes, or as one byte (its low
        /// byte) when <paramref name="oneByteChars"/> is set.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            int size = oneByteChars ? 1 : 2;
            Span<byte> span = Reserve(4 + s.Length * size);
            WriteAt(span, (uint)s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) span[4 + i] = (byte)s[i];
                else WriteAt(span.Slice(4 + i * 2, 2), (ushort)s[i]);
            }
        }

        private static void WriteAt<T>(Span<byte> span, T value) where T : unmanaged
        {
            Span<byte> target = span.Slice(0, Unsafe.SizeOf<T>());
            MemoryMarshal.Write(target, in value);
            if (!BitConverter.IsLittleEndian) target.Reverse();
        }

        private Buffer Live
        {
            get
            {
                if (buffer == null) throw new InvalidOperationException("The writer was never created.");
                if (buffer.Data == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
                return buffer;
            }
        }

        // Room for count more bytes at the end, growing the array if maxSize allows.
        private Span<byte> Reserve(int count)
        {
            Buffer b = Live;
            long needed = (long)b.Length + count;
            if (needed > b.MaxSize)
                throw new OverflowException("Writing past the end of the buffer (" + needed + " > " + b.MaxSize + " bytes).");
            if (needed > b.Data.Length)
            {
                int grown = (int)Math.Min(b.MaxSize, Math.Max(needed, (long)b.Data.Length * 2));
                Array.Resize(ref b.Data, grown);
            }
            Span<byte> span = b.Data.AsSpan(b.Length, count);
            b.Length = (int)needed;
            return span;
        }

        // The written bytes, for a reader made from this writer.
        internal ArraySegment<byte> Written => new ArraySegment<byte>(Live.Data, 0, Live.Length);
    }
}
