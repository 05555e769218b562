// Stand-in for HslCommunication.Serial.SoftCRC16 (no registry serves HslCommunication here).
// CRC-16/MODBUS (start 0xFFFF, reflected polynomial 0xA001), appended low byte first.
using System;

namespace HslCommunication.Serial
{
    public static class SoftCRC16
    {
        /// <summary>Returns a copy of value with its CRC appended.</summary>
        public static byte[] CRC16(byte[] value)
        {
            var crc = Compute(value, value.Length);
            var result = new byte[value.Length + 2];
            Array.Copy(value, result, value.Length);
            result[value.Length] = (byte)(crc & 0xFF);
            result[value.Length + 1] = (byte)(crc >> 8);
            return result;
        }

        /// <summary>True when the last two bytes are the CRC of the bytes before them.</summary>
        public static bool CheckCRC16(byte[] value)
        {
            if (value == null || value.Length < 2)
                return false;
            var crc = Compute(value, value.Length - 2);
            return value[value.Length - 2] == (byte)(crc & 0xFF) && value[value.Length - 1] == (byte)(crc >> 8);
        }

        private static int Compute(byte[] value, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= value[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
