/*
 * Unpacks byte buffers stored in one of two header layouts, either copying a stored payload or
 * expanding a compressed stream of literals, back-references and byte runs. Decompress sizes the
 * output from the header through GetDecompressedSize, then DecompressTo reads both sizes, picks
 * the layout and mode, and hands compressed payloads to DecompressCore. Multi-byte fields are read
 * little-endian through ReadUInt, and CopyBytes does the block moves, copying forward so
 * overlapping back-references repeat bytes. The long layout starts with a fixed 32-bit signature;
 * any other start is parsed as a short header whose first byte holds flag bits.
 */
namespace XamlGeneratedNamespace
{
    internal sealed class ResourceDecompressor
    {
        /// <summary>
        /// The output array is exactly the size the header declares; if DecompressTo rejects the
        /// header, the array is returned still zero-filled.
        /// </summary>
        internal static byte[] Decompress(byte[] data)
        {
            byte[] output = new byte[ResourceDecompressor.GetDecompressedSize(data, 0)];
            ResourceDecompressor.DecompressTo(data, 0, output, 0);
            return output;
        }
        /// <summary>
        /// Assembles byteCount bytes lowest address first, so bytes 0x34, 0x12 with byteCount 2
        /// give 0x1234; any count outside 1 to 4 yields 0.
        /// </summary>
        internal static uint ReadUInt(byte[] buffer, int offset, int byteCount)
        {
            uint result;
            switch (byteCount)
            {
                case 1:
                    result = (uint)buffer[offset];
                    break;
                case 2:
                    result = (uint)((int)buffer[offset] + ((int)buffer[offset + 1] << 8));
                    break;
                case 3:
                    result = (uint)((int)buffer[offset] + ((int)buffer[offset + 1] << 8) + ((int)buffer[offset + 2] << 16));
                    break;
                case 4:
                    result = (uint)((int)buffer[offset] + ((int)buffer[offset + 1] << 8) + ((int)buffer[offset + 2] << 16) + ((int)buffer[offset + 3] << 24));
                    break;
                default:
                    result = 0u;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Copies one byte at a time in ascending order, so when source and destination are the
        /// same array and overlap, bytes written earlier in the call are read again later, which
        /// DecompressCore uses to repeat short patterns.
        /// </summary>
        internal static void CopyBytes(byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int count)
        {
            for (int index = 0; index < count; index++)
            {
                destination[destinationOffset + index] = source[sourceOffset + index];
            }
        }
        internal static int GetDecompressedSize(byte[] data, int offset)
        {
            int result;
            // The long layout keeps the decompressed size at offset 12; in the short layout, bit 1
            // of the flag byte chooses 1- or 4-byte size fields, and the decompressed size follows
            // the compressed-size field.
            if (ResourceDecompressor.ReadUInt(data, offset, 4) != 961696590u)
            {
                int fieldSize = ((int)data[offset] & 2) == 2 ? 4 : 1;
                uint value = ResourceDecompressor.ReadUInt(data, offset + fieldSize + 1, fieldSize);
                // The mask keeps only fieldSize bytes: fieldSize 1 shifts by 24, giving 0xFF,
                // while fieldSize 4 shifts by 0 and keeps all 32 bits.
                result = (int)value & (int)(uint.MaxValue >> (4 - fieldSize) * 8);
            }
            else
            {
                result = (int)ResourceDecompressor.ReadUInt(data, offset + 12, 4);
            }
            return result;
        }
        internal static int GetCompressedSize(byte[] data, int offset)
        {
            int result;
            if (ResourceDecompressor.ReadUInt(data, offset, 4) != 961696590u)
            {
                int fieldSize = ((int)data[offset] & 2) == 2 ? 4 : 1;
                // Same rules as GetDecompressedSize, but the compressed size is the first field,
                // straight after the flag byte, and sits at offset 8 in the long layout.
                uint value = ResourceDecompressor.ReadUInt(data, offset + 1, fieldSize);
                result = (int)value & (int)(uint.MaxValue >> (4 - fieldSize) * 8);
            }
            else
            {
                result = (int)ResourceDecompressor.ReadUInt(data, offset + 8, 4);
            }
            return result;
        }
        /// <summary>
        /// Expands a compressed stream into length bytes starting at destinationOffset; a 32-bit
        /// control word, read low bit first, marks each next item as a literal (0) or a token (1),
        /// and compressedSize is only tested for zero.
        /// </summary>
        internal static void DecompressCore(byte[] source, int sourceOffset, int compressedSize, byte[] destination, int destinationOffset, int length)
        {
            int sourcePos = sourceOffset;
            int destPos = destinationOffset;
            int destEnd = destinationOffset + length;
            int destLimit = destEnd - 3;
            // Starting at 1 forces a control word load on the first pass; later a value of 1 means
            // the current word's flag bits are used up, which the tail loop mirrors by loading
            // 0x80000000.
            uint control = 1u;
            if (compressedSize == 0 || length == 0)
            {
                return;
            }
            // Outputs of 3 bytes or fewer are too short for the main loop's 4-byte writes, so the
            // control word is skipped and every byte is taken as a literal.
            if (destPos >= destLimit)
            {
                sourcePos += 4;
                while (destPos < destEnd)
                {
                    destination[destPos++] = source[sourcePos++];
                }
                return;
            }
            while (true)
            {
                if (control == 1u)
                {
                    control = ResourceDecompressor.ReadUInt(source, sourcePos, 4);
                    sourcePos += 4;
                }
                uint fetched = ResourceDecompressor.ReadUInt(source, sourcePos, 4);
                // Control bit 0 clear means literals: four bytes are copied at once, but only the
                // count of consecutive clear control bits from bit 0, capped at 4, is kept, so low
                // bits 0100 give 2 literals and the extra copied bytes are overwritten later.
                if ((control & 1u) != 1u)
                {
                    ResourceDecompressor.CopyBytes(source, sourcePos, destination, destPos, 4);
                    int bits = (int)control & 15;
                    int literalCount = 0;
                    if (bits % 2 == 0)
                    {
                        bits /= 2;
                        if (bits % 2 > 0)
                        {
                            literalCount = 1;
                        }
                        else
                        {
                            bits /= 2;
                            literalCount = ((bits % 2 > 0) ? 2 : ((bits == 0) ? 4 : 3));
                        }
                    }
                    destPos += literalCount;
                    sourcePos += literalCount;
                    control >>= literalCount;
                    // Leaving once destPos reaches destEnd - 3 keeps each 4-byte literal copy
                    // inside the destination; the tail loop writes the last bytes one at a time.
                    if (destPos >= destLimit)
                    {
                        break;
                    }
                }
                else
                {
                    // A token: the low bits of fetched select its form, tested from the shortest
                    // encoding to the longest.
                    control >>= 1;
                    // Low bits 00 mean a one-byte token with the offset in bits 2-7 and length 3;
                    // for example, 0x0C copies 3 bytes from 3 back.
                    if ((fetched & 3u) == 0u)
                    {
                        uint matchOffset = (fetched & 255u) >> 2;
                        ResourceDecompressor.CopyBytes(destination, destPos - (int)matchOffset, destination, destPos, 3);
                        destPos += 3;
                        sourcePos++;
                    }
                    else if ((fetched & 2u) == 0u)
                    {
                        // Low bits 01 mean a two-byte token with a 14-bit offset and length 3.
                        uint matchOffset = (fetched & 65535u) >> 2;
                        ResourceDecompressor.CopyBytes(destination, destPos - (int)matchOffset, destination, destPos, 3);
                        destPos += 3;
                        sourcePos += 2;
                    }
                    else if ((fetched & 1u) == 0u)
                    {
                        // Low bits 010 mean two bytes, with length 3 to 18 from bits 2-5 and the
                        // offset from bits 6-15.
                        uint matchOffset = (fetched & 65535u) >> 6;
                        uint matchLength = ((fetched >> 2 & 15u) + 3u);
                        ResourceDecompressor.CopyBytes(destination, destPos - (int)matchOffset, destination, destPos, (int)matchLength);
                        destPos += (int)matchLength;
                        sourcePos += 2;
                    }
                    else if ((fetched & 4u) == 0u)
                    {
                        // Low bits 011 mean three bytes, with length 3 to 34 from bits 3-7 and the
                        // offset from bits 8-23.
                        uint matchOffset = (fetched & 16777215u) >> 8;
                        uint matchLength = ((fetched >> 3 & 31u) + 3u);
                        ResourceDecompressor.CopyBytes(destination, destPos - (int)matchOffset, destination, destPos, (int)matchLength);
                        destPos += (int)matchLength;
                        sourcePos += 3;
                    }
                    else if ((fetched & 8u) == 0u)
                    {
                        // Low nibble 0111 means four bytes, with the offset in bits 15-31 and
                        // length 3 to 2050 from bits 4-14; a zero offset means an explicit 32-bit
                        // length and offset follow, 12 bytes in all.
                        uint matchOffset = fetched >> 15;
                        uint matchLength;
                        if (matchOffset != 0u)
                        {
                            matchLength = ((fetched >> 4 & 2047u) + 3u);
                            sourcePos += 4;
                        }
                        else
                        {
                            matchLength = ResourceDecompressor.ReadUInt(source, sourcePos + 4, 4);
                            matchOffset = ResourceDecompressor.ReadUInt(source, sourcePos + 8, 4);
                            sourcePos += 12;
                        }
                        ResourceDecompressor.CopyBytes(destination, destPos - (int)matchOffset, destination, destPos, (int)matchLength);
                        destPos += (int)matchLength;
                    }
                    else
                    {
                        // Low nibble 1111 means a run of the byte in bits 16-23, with the length
                        // in bits 4-15 in a 3-byte token, or a 32-bit length after it when those
                        // bits are zero.
                        byte fillByte = (byte)(fetched >> 16);
                        uint runLength = (fetched >> 4 & 4095u);
                        if (runLength != 0u)
                        {
                            sourcePos += 3;
                        }
                        else
                        {
                            runLength = ResourceDecompressor.ReadUInt(source, sourcePos + 3, 4);
                            sourcePos += 7;
                        }
                        for (int index = 0; (long)index < (long)((ulong)runLength); index++)
                        {
                            destination[destPos++] = fillByte;
                        }
                    }
                }
            }
            // Every remaining byte is a literal; control words in the stream are stepped over when
            // the counter reaches 1, and 0x80000000 makes the next one be skipped after 31 more
            // bytes.
            while (destPos < destEnd)
            {
                if (control == 1u)
                {
                    sourcePos += 4;
                    control = 2147483648u;
                }
                if (1 > destinationOffset + length - destPos)
                {
                    return;
                }
                destination[destPos++] = source[sourcePos++];
                control >>= 1;
            }
        }
        /// <summary>
        /// Returns the number of bytes written: 0 for a zero decompressed size or an unrecognised
        /// header, otherwise the decompressed size.
        /// </summary>
        internal static int DecompressTo(byte[] data, int offset, byte[] destination, int destinationOffset)
        {
            int compressedSize = ResourceDecompressor.GetCompressedSize(data, offset);
            int decompressedSize = ResourceDecompressor.GetDecompressedSize(data, offset);
            int result;
            if (decompressedSize == 0)
            {
                result = 0;
            }
            else if (ResourceDecompressor.ReadUInt(data, offset, 4) == 961696590u)
            {
                // In the long layout, a 1 at offset 16 marks a compressed payload and any other
                // value a stored one; the payload starts at offset 32.
                if (ResourceDecompressor.ReadUInt(data, offset + 16, 4) != 1u)
                {
                    ResourceDecompressor.CopyBytes(data, offset + 32, destination, destinationOffset, decompressedSize);
                }
                else
                {
                    ResourceDecompressor.DecompressCore(data, offset + 32, compressedSize, destination, destinationOffset, decompressedSize);
                }
                result = decompressedSize;
            }
            else if (((int)data[offset] & 252) == 0)
            {
                // The short layout needs bits 2-7 of the first byte clear, and bit 0 set means
                // compressed; the header is the flag byte plus two size fields, so 3 bytes when
                // fieldSize is 1 and 9 when it is 4.
                int fieldSize = (((int)data[offset] & 2) == 2) ? 4 : 1;
                int headerSize = 2 * fieldSize + 1;
                if (((int)data[offset] & 1) == 1)
                {
                    ResourceDecompressor.DecompressCore(data, offset + headerSize, compressedSize, destination, destinationOffset, decompressedSize);
                }
                else
                {
                    ResourceDecompressor.CopyBytes(data, offset + headerSize, destination, destinationOffset, decompressedSize);
                }
                result = decompressedSize;
            }
            else
            {
                result = 0;
            }
            return result;
        }
    }
}
