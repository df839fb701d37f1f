using System.Collections.Generic;

namespace LibSelravan
{
    /// <summary>
    /// Checksums of the frames exchanged with the encoder on the serial line.
    /// </summary>
    public static class SelravanCRCGenerator
    {
        /// <summary>
        /// CRC-8 "CCITT": polynomial 0x07, initial value 0x00, most significant bit first, no final
        /// xor. "123456789" gives 0xF4.
        /// </summary>
        public static byte CCITT8(List<byte> data)
        {
            byte crc = 0x00;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = ((crc & 0x80) != 0) ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
                }
            }
            return crc;
        }
    }
}
