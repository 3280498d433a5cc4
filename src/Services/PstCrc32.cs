/*
 * Computes a table-driven checksum over byte arrays or slices of them. The crc starts at 0 with no
 * final inversion, and null, empty or out-of-range input returns 0.
 */
namespace IxsaTra.Services
{
    public static class PstCrc32
    {
        /// <summary>
        /// Built once, on first use of the class, and shared by every call.
        /// </summary>
        private static readonly uint[] Table = CreateTable();

        public static uint Compute(byte[] data)
        {
            try
            {
                if (data == null || data.Length == 0)
                {
                    return 0;
                }

                return Compute(data, 0, data.Length);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Example: with a 10-byte array, offset 4 and count 7 returns 0 because 7 is greater than
        /// 10 - 4 = 6.
        /// </summary>
        public static uint Compute(byte[] data, int offset, int count)
        {
            try
            {
                if (data == null || offset < 0 || count < 0 || offset > data.Length || count > (data.Length - offset))
                {
                    return 0;
                }

                uint crc = 0;

                int end = offset + count;

                for (int i = offset; i < end; i++)
                {
                    // Because Table[0] is 0 and the crc starts at 0, an input made only of zero
                    // bytes, such as {0, 0, 0}, yields 0.
                    crc = Table[((int)(crc ^ data[i])) & 255] ^ (crc >> 8);
                }

                return crc;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Each entry is its index shifted right eight times, with the constant XORed in whenever a
        /// 1 bit is shifted out.
        /// </summary>
        private static uint[] CreateTable()
        {
            try
            {
                uint[] table = new uint[256];

                for (uint i = 0; i < 256; i++)
                {
                    uint value = i;

                    for (int j = 0; j < 8; j++)
                    {
                        if ((value & 1) != 0)
                        {
                            value = (value >> 1) ^ 0xEDB88320;
                        }
                        else
                        {
                            value = value >> 1;
                        }
                    }

                    table[i] = value;
                }

                return table;
            }
            catch
            {
                return new uint[256];
            }
        }
    }
}
