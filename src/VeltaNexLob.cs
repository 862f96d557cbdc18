using System;
using System.Data;
using System.IO;
using System.Text;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>Base type for BLOB and CLOB values stored in VeltaNex.</summary>
    public abstract class VeltaNexLob
    {
        /// <summary>
        /// 128 KiB (131072 bytes) is the most any single broker read or write call is asked to
        /// transfer.
        /// </summary>
        internal const int ChunkSize = 128 * 1024;

        private readonly VeltaNexConnection connection;
        private readonly VeltaNexLobHandle handle;

        internal VeltaNexLob(VeltaNexConnection connection, VeltaNexDataType lobType)
        {
            // The new-handle path needs a live connection to obtain a handle from the broker.
            if (connection == null) throw new ArgumentNullException("connection");
            this.connection = connection;
            handle = new VeltaNexLobHandle(lobType, connection.LOBNewHandle(lobType));
        }

        internal VeltaNexLob(VeltaNexConnection connection, VeltaNexDataType lobType, byte[] packedHandle)
        {
            // There is no null check here; per the Connection doc, a value built from a packed
            // handle may have no connection.
            this.connection = connection;
            handle = new VeltaNexLobHandle(lobType, packedHandle);
        }

        /// <summary>The physical connection that owns this LOB. May be null for detached CLOB values.</summary>
        public VeltaNexConnection Connection { get { return connection; } }

        /// <summary>The broker-assigned LOB handle.</summary>
        public VeltaNexLobHandle LobHandle { get { return handle; } }

        /// <summary>The current LOB size in bytes.</summary>
        public long Length { get { return handle.LobSize; } }

        /// <summary>Returns the opaque broker LOB handle suitable for rebinding a LOB parameter.</summary>
        public byte[] GetPackedLobHandle() { return handle.GetPackedLobHandle(); }

        /// <summary>Reads bytes from the LOB at a zero-based byte offset.</summary>
        public int Read(long offset, byte[] buffer, int start, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || start < 0 || count < 0 || start + count > buffer.Length)
                throw new ArgumentOutOfRangeException("offset", Messages.Get(MsgId.InvalidLOBPosition));
            long available = handle.LobSize - offset;
            // Reading at or past the current end returns 0 without contacting the broker.
            if (available <= 0) return 0;
            // The request is clamped to the bytes remaining. For example, with LobSize 300000,
            // offset 250000 and count 100000, total is 50000.
            int total = (int)Math.Min(count, available);
            int read = 0;
            while (read < total)
            {
                // Each call transfers at most one chunk, so a 300000-byte read takes calls of
                // 131072, 131072 and 37856 bytes.
                int n = connection.LOBReadInternal(handle, offset + read, buffer, start + read, Math.Min(ChunkSize, total - read));
                // A call that returns no data ends the loop early, so callers may get fewer bytes
                // than requested.
                if (n <= 0) break;
                read += n;
            }
            return read;
        }

        /// <summary>Writes bytes to the LOB at a zero-based byte offset and updates <see cref="Length"/>.</summary>
        public long Write(long offset, byte[] buffer, int start, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || start < 0 || count < 0 || start + count > buffer.Length)
                throw new ArgumentOutOfRangeException("offset", Messages.Get(MsgId.InvalidLOBPosition));
            long written = 0;
            while (written < count)
            {
                int n = connection.LOBWriteInternal(handle, offset + written, buffer, start + (int)written,
                    (int)Math.Min(ChunkSize, count - written));
                // A write that makes no progress raises an error instead of looping forever.
                if (n <= 0) throw new VeltaNexException(Messages.Get(MsgId.ErrorWritingLOBContent));
                written += n;
            }
            // Length only ever grows. Overwriting inside the existing range leaves it unchanged.
            if (offset + written > handle.LobSize) handle.SetLobSize(offset + written);
            return written;
        }

        /// <summary>Reads the entire LOB into a byte array.</summary>
        public byte[] ReadAll()
        {
            // Arrays are indexed by int, so a LOB larger than int.MaxValue bytes cannot fit in
            // one.
            if (handle.LobSize > int.MaxValue) throw new InvalidOperationException("The LOB is too large to be read into a single array.");
            byte[] data = new byte[handle.LobSize];
            int count = Read(0, data, 0, data.Length);
            // The array is trimmed when the broker returned fewer bytes than Length reported.
            if (count != data.Length) Array.Resize(ref data, count);
            return data;
        }

        /// <summary>Copies the entire LOB to a destination stream.</summary>
        public void CopyTo(Stream destination)
        {
            byte[] chunk = new byte[ChunkSize];
            long offset = 0;
            // The loop re-reads LobSize each pass and stops at the first empty read, so a short
            // LOB cannot spin forever.
            while (offset < handle.LobSize)
            {
                int count = Read(offset, chunk, 0, chunk.Length);
                if (count <= 0) break;
                destination.Write(chunk, 0, count);
                offset += count;
            }
        }

        /// <summary>Appends the complete content of a source stream to the LOB.</summary>
        public long WriteFrom(Stream source)
        {
            byte[] chunk = new byte[ChunkSize];
            long written = 0;
            int count;
            while ((count = source.Read(chunk, 0, chunk.Length)) > 0)
                written += Write(handle.LobSize, chunk, 0, count);
            return written;
        }

        /// <summary>Returns the LOB handle string.</summary>
        public override string ToString() { return handle.ToString(); }
    }

    /// <summary>Stores binary LOB data on a server-side VeltaNex file and returns a handle to it.</summary>
    public sealed class VeltaNexBlob : VeltaNexLob
    {
        /// <summary>Creates an empty BLOB with a new broker-assigned handle.</summary>
        /// <param name="conn">A connection established by VeltaNexConnection.</param>
        public VeltaNexBlob(VeltaNexConnection conn) : base(conn, VeltaNexDataType.CCI_U_TYPE_BLOB) { }
        internal VeltaNexBlob(VeltaNexConnection conn, byte[] packedHandle) : base(conn, VeltaNexDataType.CCI_U_TYPE_BLOB, packedHandle) { }

        /// <summary>Size of the BLOB in bytes.</summary>
        public long BlobLength { get { return Length; } }

        /// <summary>Gets bytes from the BLOB at a one-based byte position.</summary>
        /// <param name="pos">One-based byte offset.</param>
        /// <param name="length">Maximum number of bytes to return.</param>
        public byte[] GetBytes(long pos, int length)
        {
            if (pos < 1) throw new ArgumentOutOfRangeException("pos", Messages.Get(MsgId.InvalidLOBPosition));
            // The one-based pos becomes zero-based. A pos past the end or a negative length yields
            // an empty array; for example, Length 10, pos 8 and length 5 give 3 bytes.
            long available = Math.Max(0, Length - (pos - 1));
            byte[] data = new byte[(int)Math.Min(Math.Max(0, length), available)];
            int count = Read(pos - 1, data, 0, data.Length);
            if (count != data.Length) Array.Resize(ref data, count);
            return data;
        }

        /// <summary>Sets bytes in the BLOB at a one-based byte position.</summary>
        /// <param name="pos">One-based byte offset.</param>
        /// <param name="bytes">Raw bytes to write.</param>
        public long SetBytes(ulong pos, byte[] bytes)
        {
            if (pos < 1) throw new ArgumentOutOfRangeException("pos", Messages.Get(MsgId.InvalidLOBPosition));
            // Writing past the current end extends Length to cover the new bytes.
            return Write((long)pos - 1, bytes, 0, bytes.Length);
        }
    }

    /// <summary>Stores character LOB data on a server-side VeltaNex file and returns a handle to it.</summary>
    public sealed class VeltaNexClob : VeltaNexLob
    {
        /// <summary>Creates an empty CLOB with a new broker-assigned handle.</summary>
        /// <param name="conn">A connection established by VeltaNexConnection.</param>
        public VeltaNexClob(VeltaNexConnection conn) : base(conn, VeltaNexDataType.CCI_U_TYPE_CLOB) { }
        internal VeltaNexClob(VeltaNexConnection conn, byte[] packedHandle) : base(conn, VeltaNexDataType.CCI_U_TYPE_CLOB, packedHandle) { }

        /// <summary>
        /// A CLOB with no connection falls back to UTF-8 for both reading and writing.
        /// </summary>
        private Encoding TextEncoding { get { return Connection == null ? Charsets.Utf8 : Connection.ClobEncoding; } }

        /// <summary>Length of the CLOB in bytes.</summary>
        public long ClobLength { get { return Length; } }

        /// <summary>Gets text from the CLOB at a one-based byte position, using the connection's CLOB encoding (UTF-8 for a detached value).</summary>
        /// <param name="pos">One-based byte offset.</param>
        /// <param name="length">Maximum number of bytes to read.</param>
        public string GetString(long pos, int length)
        {
            if (pos < 1) throw new ArgumentOutOfRangeException("pos", Messages.Get(MsgId.InvalidLOBPosition));
            long available = Math.Max(0, Length - (pos - 1));
            // pos and length count bytes, not characters. A range cut inside a multi-byte
            // character decodes only that fragment.
            byte[] data = new byte[(int)Math.Min(Math.Max(0, length), available)];
            int count = Read(pos - 1, data, 0, data.Length);
            return TextEncoding.GetString(data, 0, count);
        }

        /// <summary>Reads the entire CLOB as a string, using the connection's CLOB encoding (UTF-8 for a detached value).</summary>
        public string GetString() { return TextEncoding.GetString(ReadAll()); }

        /// <summary>Writes or replaces textual CLOB content. The content is encoded with the connection's CLOB encoding (UTF-8 for a detached value).</summary>
        /// <param name="pos">One-based byte offset.</param>
        /// <param name="str">Text to store in the CLOB.</param>
        public long SetString(ulong pos, string str)
        {
            if (pos < 1) throw new ArgumentOutOfRangeException("pos", Messages.Get(MsgId.InvalidLOBPosition));
            byte[] encoded = Charsets.Encode(str, TextEncoding);
            return Write((long)pos - 1, encoded, 0, encoded.Length);
        }
    }
}
