using System;
using System.IO;
using System.Security.Cryptography;

internal class IntList
{
    private int[] items;
    private int count;

    public int Count
    {
        get { return count; }
    }

    public int this[int index] { get { return items[index]; } }

    public IntList()
    {
        items = new int[16];
    }

    public int Add(int value)
    {
        if (count == items.Length)
        {
            int[] grown = new int[count * 2];
            Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }

        items[count] = value;
        return count++;
    }

    public int[] ToArray()
    {
        int[] result = new int[count];
        Array.Copy(items, 0, result, 0, count);
        return result;
    }
}

internal sealed class HuffmanNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal HuffmanNode Zero;
    internal HuffmanNode One;

    public HuffmanNode()
    {
    }
}

internal sealed class HuffmanTrees
{
    internal HuffmanNode Literals;
    internal HuffmanNode Distances;

    public HuffmanTrees()
    {
    }
}

internal sealed class InflateHelper
{
    public static void CopyStream(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        InflateHelper.InflaterStream inflater = new InflateHelper.InflaterStream(input);

        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflaterStream
    {
        private InflateHelper.BitReader reader;
        private HuffmanTrees trees;
        private bool lastBlock;
        private int storedRemaining;
        private long blockStartBits;
        private long bitsConsumed;
        private bool finished;
        private int pendingLength;
        private bool blockDone;
        private InflateHelper.SlidingWindow window = new InflateHelper.SlidingWindow(32769);
        private int blockType = -1;
        private int pendingDistance = -1;

        public InflaterStream(Stream input)
        {
            reader = new InflateHelper.BitReader(input);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !finished)
                {
                    finished = !ReadBlockHeader();
                }

                if (finished)
                {
                    break;
                }

                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    blockType = -1;
                }
            }

            return total;
        }

        private bool ReadBlockHeader()
        {
            if (lastBlock)
            {
                return false;
            }

            blockStartBits = reader.BitPosition;
            lastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);

            if (blockType == 1)
            {
                reader.AlignToByte();
                int length = reader.ReadBits(16) ^ 0x3F02;
                storedRemaining = length;
                trees = null;
                blockDone = true;
            }
            else if (blockType == 2)
            {
                storedRemaining = 0;
                trees = InflateTables.FixedTrees;
                blockDone = false;
            }
            else if (blockType == 5)
            {
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                ReadDynamicCodes(reader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                trees = InflateTables.BuildTrees(literalCodes, distanceCodes);
                blockDone = false;
            }

            bitsConsumed = reader.BitPosition;
            return true;
        }

        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;

            if (blockType == 1)
            {
                if (storedRemaining > 0)
                {
                    int chunk = Math.Min(count, storedRemaining);
                    reader.ReadRaw(buffer, offset, chunk);
                    window.WriteBytes(buffer, offset, chunk);
                    storedRemaining -= chunk;
                    count -= chunk;
                    offset += chunk;
                }
            }
            else if (!blockDone)
            {
                if (pendingLength > 0)
                {
                    CopyPending(buffer, ref offset, ref count);
                }

                if (count > 0)
                {
                    do
                    {
                        int symbol = DecodeSymbol(reader, trees.Literals);
                        blockDone = symbol == 256;
                        if (blockDone)
                        {
                            break;
                        }

                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                        }
                        else if (symbol <= 285)
                        {
                            int length = ReadLength(reader, symbol);
                            pendingDistance = ReadDistance(reader, trees.Distances);
                            pendingLength = length;
                            CopyPending(buffer, ref offset, ref count);
                        }
                    }
                    while (count > 0);
                }
            }

            bitsConsumed = reader.BitPosition;
            return offset - start;
        }

        private void CopyPending(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(pendingLength, count);
            byte[] chunk = window.CopyFromHistory(pendingDistance, Math.Min(length, pendingDistance));
            count -= length;
            pendingLength -= length;

            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                window.WriteBytes(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            window.WriteBytes(chunk, 0, length);
        }

        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = this.Read(buffer, 0, Math.Min(1024, count))) > 0)
                count -= read;
            return count <= 0;
        }

        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (this.Read(buffer, 0, 1024) > 0)
            {
            }
        }

        private static int DecodeSymbol(InflateHelper.BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
            {
                node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
            }

            return node.Symbol;
        }

        private static int ReadLength(InflateHelper.BitReader reader, int symbol)
        {
            int lengthBase;
            int extraBits;
            InflateTables.GetLengthInfo(symbol, out lengthBase, out extraBits);
            if (extraBits > 0)
                return lengthBase + reader.ReadBits(extraBits);
            return lengthBase;
        }

        private static int ReadDistance(InflateHelper.BitReader reader, HuffmanNode tree)
        {
            int code = DecodeSymbol(reader, tree);
            int distanceBase = InflateTables.DistanceBases[code];
            int extraBits = InflateTables.DistanceExtraBits[code];
            if (extraBits <= 0)
            {
                return distanceBase;
            }

            return distanceBase + reader.ReadBits(extraBits);
        }

        private void ReadDynamicCodes(InflateHelper.BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = InflateTables.CodeLengthOrder;
            int[] codeLengths = new int[19];

            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = reader.ReadBits(3);
            }

            HuffmanNode codeLengthTree = InflateTables.BuildTree(InflateTables.CreateCodes(codeLengths));
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].Length = lengths[i];
            }
            InflateTables.AssignCodes(literalCodes);

            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].Length = lengths[i + literalCount];
            }
            InflateTables.AssignCodes(distanceCodes);
        }

        private static int[] ReadCodeLengths(InflateHelper.BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];

            for (int i = 0; i < count; i++)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int j = 0; j < repeat; j++)
                    {
                        lengths[i + j] = lengths[i - 1];
                    }
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    i += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    i += zeros - 1;
                }
            }

            return lengths;
        }
    }

    private sealed class BitReader
    {
        private uint buffer;
        private int bitIndex;
        private int bitCount;
        private Stream stream;
        internal long BitPosition;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        // Summary:
        //     Retrieves bits from the stream.
        //
        // Parameters:
        //   count:
        //     The amount of bits to retrieve from the stream.
        //
        // Returns:
        //     An int containing the requested data from the base stream.
        internal int ReadBits(int count)
        {
            BitPosition += count;
            for (int needed = count - (bitCount - bitIndex); needed > 0; needed -= 8)
            {
                buffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
            }

            int result = (int)(buffer >> bitIndex) & ((1 << count) - 1);
            bitIndex += count;

            if (bitCount == bitIndex)
            {
                bitCount = bitIndex = 0;
                buffer = 0U;
                return result;
            }
            if (bitIndex >= 8)
            {
                buffer >>= bitIndex;
                bitCount -= bitIndex;
                bitIndex = 0;
            }
            return result;
        }

        internal void AlignToByte()
        {
            if (bitCount != bitIndex)
                BitPosition += bitCount - bitIndex;
            bitCount = bitIndex = 0;
            buffer = 0U;
        }

        // Summary:
        //     Copies data from the stream into the buffer.
        //
        // Parameters:
        //   buffer:
        //     The buffer to write to.
        //
        //   offset:
        //     The offset to begin writing.
        //
        //   length:
        //     The amount of bytes to write.
        internal void ReadRaw(byte[] buffer, int offset, int length)
        {
            int read = this.stream.Read(buffer, offset, length);
            this.BitPosition += read << 3;
        }
    }

    private sealed class SlidingWindow
    {
        private byte[] data;
        private int position;
        internal int Size;
        internal long TotalWritten;

        internal SlidingWindow(int size)
        {
            Size = size;
            data = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            data[position++] = value;
            if (position >= Size)
            {
                position = 0;
            }
            TotalWritten++;
        }

        internal void WriteBytes(byte[] source, int offset, int count)
        {
            TotalWritten += count;

            if (count >= Size)
            {
                Array.Copy(source, offset + count - Size, data, 0, Size);
                position = 0;
                return;
            }

            if (position + count > Size)
            {
                int first = Size - position;
                int second = position + count - Size;
                Array.Copy(source, offset, data, position, first);
                Array.Copy(source, offset + first, data, 0, second);
                position = second;
                return;
            }

            Array.Copy(source, offset, data, position, count);
            position += count;
            if (position == Size)
            {
                position = 0;
            }
        }

        internal byte[] CopyFromHistory(int distance, int length)
        {
            byte[] result = new byte[length];

            if (position >= distance)
            {
                Array.Copy(data, position - distance, result, 0, length);
                return result;
            }

            int back = distance - position;
            if (back >= length)
            {
                Array.Copy(data, Size - back, result, 0, length);
            }
            else
            {
                Array.Copy(data, Size - back, result, 0, back);
                Array.Copy(data, 0, result, back, length - back);
            }

            return result;
        }
    }
}

internal sealed class XorCipher : SymmetricAlgorithm, ICryptoTransform, IDisposable
{
    public XorCipher()
    {
        LegalKeySizesValue = new KeySizes[]
        {
            new KeySizes(128, 128, 0)
        };
        KeySize = 128;
        LegalBlockSizesValue = new KeySizes[]
        {
            new KeySizes(128, 128, 0)
        };
        BlockSize = 128;
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
        key.CopyTo(this.Key, 0);
        iv.CopyTo(this.IV, 0);
        return this;
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        key.CopyTo(this.Key, 0);
        iv.CopyTo(this.IV, 0);
        return this;
    }

    public override void GenerateIV()
    {
        byte[] iv = new byte[16];
        RandomNumberGenerator.Fill(iv);
        this.IV = iv;
    }

    public override void GenerateKey()
    {
        byte[] key = new byte[16];
        RandomNumberGenerator.Fill(key);
        this.Key = key;
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
    byte[] outputBuffer, int outputOffset)
    {
        int keyLength = this.Key.Length;
        int ivLength = this.IV.Length;

        for (int i = 0; i < inputCount; i++)
        {
            int ivByte = this.IV[i % ivLength];
            outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ this.Key[ivByte % keyLength]);
        }

        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] outputBuffer = new byte[inputCount];
        this.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
        return outputBuffer;
    }

    public bool CanReuseTransform
    {
        get
        {
            return true;
        }
    }

    public bool CanTransformMultipleBlocks
    {
        get
        {
            return true;
        }
    }

    public int InputBlockSize
    {
        get
        {
            return 16;
        }
    }

    public int OutputBlockSize
    {
        get
        {
            return 16;
        }
    }
}
