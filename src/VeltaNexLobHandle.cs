using System;
using System.Buffers.Binary;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// The broker's packed LOB handle, big-endian: int LOB type, long size, int locator length,
    /// then the locator bytes ending in NUL.
    /// </summary>
    public sealed class VeltaNexLobHandle
    {
        private const int SizeOffset = 4;
        private const int LocatorOffset = 16;
        private readonly byte[] packed;

        // The LOB type is also the packed handle's first field, which is what the broker reads.
        public VeltaNexLobHandle(VeltaNexDataType lobType, byte[] packedLobHandle)
        {
            packed = packedLobHandle ?? throw new ArgumentNullException(nameof(packedLobHandle));
        }

        public long LobSize => BinaryPrimitives.ReadInt64BigEndian(packed.AsSpan(SizeOffset, 8));

        public void SetLobSize(long size) => BinaryPrimitives.WriteInt64BigEndian(packed.AsSpan(SizeOffset, 8), size);

        public byte[] GetPackedLobHandle() => (byte[])packed.Clone();

        internal byte[] PackedLobHandleNoCopy => packed;

        /// <summary>The locator text.</summary>
        public override string ToString()
        {
            int length = Math.Min(BinaryPrimitives.ReadInt32BigEndian(packed.AsSpan(12, 4)), packed.Length - LocatorOffset);
            return Encoding.ASCII.GetString(packed, LocatorOffset, Math.Max(0, length)).TrimEnd('\0');
        }
    }
}
