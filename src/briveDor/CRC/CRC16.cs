namespace briveDor.CRC
{
    /// <summary>
    /// CRC-16 with initial value 0xFFFF, no reflection and no final xor (CRC-16/CCITT-FALSE for
    /// CCITT); "123456789" gives 0x29B1.
    /// </summary>
    public static class CRC16
    {
        public static ushort Compute(byte[] data, int offset, int count, CRC16_Type type = CRC16_Type.CCITT)
        {
            ushort polynomial = (ushort)type;
            ushort crc = 0xFFFF;

            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ polynomial);
                    else
                        crc = (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
