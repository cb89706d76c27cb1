namespace common
{
    /// <summary>
    /// Running CRC-32 (the one zip uses, polynomial 0xEDB88320), fed block by block.
    /// </summary>
    public class Crc32Calculator
    {
        private static readonly uint[] table = MakeTable();

        private uint crc = 0xFFFFFFFF;

        public uint Crc
        {
            get { return ~crc; }
        }

        private static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }

        /// <summary>
        /// Adds the bytes to the running value and answers the CRC of everything fed so far.
        /// </summary>
        public uint CalculateBytesCrc(byte[] bytes, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                crc = table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return Crc;
        }
    }
}
