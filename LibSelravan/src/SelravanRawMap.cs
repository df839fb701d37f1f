/*
 * Holds a card image as 34 unsigned 32-bit words and offers helpers to read and write single
 * bytes, 16-bit halves and 64-bit pairs inside them, plus static helpers that pack and parse BCD
 * dates. Every accessor goes through BitConverter, so byte positions follow the host byte order;
 * on a little-endian host index 0 is the least significant byte. Word indexes must be 0 to 33, or
 * the array access throws.
 */
using System;

namespace LibSelravan
{
    // rappresentazione della SELRAVAN con ACCENTO SULLE WORD
    public class SelravanRawMap
    {
        /// <summary>
        /// Fixed at 34 entries; the other methods index this array directly and do no bounds check
        /// of their own.
        /// </summary>
        public uint[] words = new uint[34];

        /// <summary>
        /// Zeroes every word in place, keeping the same array instance.
        /// </summary>
        public void reinitializeWords()
        {
            for (int i = 0; i < this.words.Length; i++)
            {
                this.words[i] = 0;
            }
        }

        /// <summary>
        /// bytenum is one-based: 1 selects BitConverter byte 0 and 4 selects byte 3, while 0 or 5
        /// throws IndexOutOfRangeException.
        /// </summary>
        public byte getByteInside32BitWord(short wordnum, short bytenum)
        {
            return System.BitConverter.GetBytes(this.words[wordnum])[bytenum - 1];

        }

        /// <summary>
        /// Rebuilds the word after replacing one byte, leaving the other three unchanged; bytenum
        /// is one-based as in getByteInside32BitWord.
        /// </summary>
        public void setByteInside32BitWord(short wordnum, short bytenum, byte value)
        {
            byte[] temparr = System.BitConverter.GetBytes(this.words[wordnum]);
            temparr[bytenum - 1] = value;
            this.words[wordnum] = System.BitConverter.ToUInt32(temparr, 0);
        }

        /// <summary>
        /// Only the first four bytes of dati are read, and an array shorter than four bytes throws.
        /// </summary>
        public void setBytesInside32BitWord(byte[] dati, int wordnum)
        {
            this.words[wordnum] = System.BitConverter.ToUInt32(dati, 0);
        }

        /// <summary>
        /// Returns BitConverter bytes 2 and 3, which on a little-endian host are the upper half:
        /// for 0x12345678 the result is 0x1234.
        /// </summary>
        public UInt16 getUint16Converting32BitWordHighPart(int wordnum)
        {
            byte[] temparr = System.BitConverter.GetBytes(this.words[wordnum]);
            return System.BitConverter.ToUInt16(new byte[] { temparr[2], temparr[3] }, 0);
        }

        /// <summary>
        /// Returns bytes 0 and 1, so for 0x12345678 on a little-endian host the result is 0x5678.
        /// </summary>
        public UInt16 getUint16Converting32BitWordLowPart(int wordnum)
        {
            byte[] temparr = System.BitConverter.GetBytes(this.words[wordnum]);
            return System.BitConverter.ToUInt16(new byte[] { temparr[0], temparr[1] }, 0);
        }

        /// <summary>
        /// worduno supplies the low four bytes and worddue the high four; with word values 1 and 2
        /// the result on a little-endian host is 0x0000000200000001.
        /// </summary>
        public Int64 getInt64MergingTwo32BitWords(int worduno, int worddue)
        {
            byte[] temparru = System.BitConverter.GetBytes(this.words[worduno]);
            byte[] temparrd = System.BitConverter.GetBytes(this.words[worddue]);
            byte[] resultArr = new byte[8];
            Array.Copy(temparru, resultArr, 4);
            Array.Copy(temparrd, 0, resultArr, 4, 4);
            return System.BitConverter.ToInt64(resultArr, 0);
        }

        /// <summary>
        /// Inverse of getInt64MergingTwo32BitWords: the low four bytes of val go to worduno and the
        /// high four to worddue, so reading back with the same indexes returns val.
        /// </summary>
        public void setInt64MergingTwo32BitWords(int worduno, int worddue, Int64 val)
        {
            byte[] temparr = System.BitConverter.GetBytes(val);
            byte[] temparru = new byte[4];
            byte[] temparrd = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                temparru[i] = temparr[i];
                temparrd[i] = temparr[i + 4];
            }
            this.words[worduno] = System.BitConverter.ToUInt32(temparru, 0);
            this.words[worddue] = System.BitConverter.ToUInt32(temparrd, 0);
        }

        /// <summary>
        /// Overwrites only bytes 2 and 3, the same bytes getUint16Converting32BitWordHighPart
        /// reads.
        /// </summary>
        public void setUint16HI(int wordnum, UInt16 val)
        {
            byte[] converter = System.BitConverter.GetBytes(this.words[wordnum]);
            byte[] tempval = System.BitConverter.GetBytes(val);
            converter[2] = tempval[0];
            converter[3] = tempval[1];
            this.words[wordnum] = System.BitConverter.ToUInt32(converter, 0);
        }

        public void setUint16LO(int wordnum, UInt16 val)
        {
            byte[] converter = System.BitConverter.GetBytes(this.words[wordnum]);
            byte[] tempval = System.BitConverter.GetBytes(val);
            converter[0] = tempval[0];
            converter[1] = tempval[1];
            this.words[wordnum] = System.BitConverter.ToUInt32(converter, 0);
        }


        /// <summary>
        /// Decodes one packed BCD byte: 0x25 yields 2*10+5 = 25.
        /// </summary>
        public static int hexToDec(byte b)
        {
            return ((b & 0xf0) >> 4) * 10 + (b & 0x0f);
        }

        /// <summary>
        /// Produces five BCD bytes in the order year minus 2000, month, day, hour, minute; 2024
        /// becomes 0x24. Seconds are dropped.
        /// </summary>
        public static byte[] FormatDateTime(DateTime date)
        {
            byte[] bcdBytes = new byte[5];
            bcdBytes[0] = toBCD((byte)(date.Year - 2000));
            bcdBytes[1] = toBCD((byte)date.Month);
            bcdBytes[2] = toBCD((byte)date.Day);
            bcdBytes[3] = toBCD((byte)date.Hour);
            bcdBytes[4] = toBCD((byte)date.Minute);
            return bcdBytes;
        }

        /// <summary>
        /// Packs hour, day, month and year minus 2000 into bytes 0 to 3 of a uint; ToUInt32 reads
        /// only the first four bytes, so the fifth array slot is never used and minutes are not
        /// stored.
        /// </summary>
        public static UInt32 FormatDateTimeToUint(DateTime date)
        {
            byte[] bcdBytes = new byte[5] { 0, 0, 0, toBCD((byte)(date.Year - 2000)), 0 };
            bcdBytes[2] = toBCD((byte)date.Month);
            bcdBytes[1] = toBCD((byte)date.Day);
            bcdBytes[0] = toBCD((byte)date.Hour);
            return BitConverter.ToUInt32(bcdBytes, 0);
        }

        /// <summary>
        /// Splits a value into tens and units nibbles: 25 becomes 2*16+5 = 0x25.
        /// </summary>
        public static byte toBCD(byte b)
        {
            return (byte)((b / 10 * 16) + (b % 10));
        }

        /// <summary>
        /// Takes BCD-coded fields and returns DateTime.MinValue instead of throwing, both when any
        /// field is 255 and when the decoded values form no valid date, such as month 0x13.
        /// </summary>
        public static DateTime ParserDateTime(byte year, byte month, byte day, byte hour, byte min, byte sec)
        {
            DateTime risultato = DateTime.MinValue;
            if (year == 255 || month == 255 || day == 255 || hour == 255 || min == 255 || sec == 255)
            {
                return risultato;
            }
            try
            {
                risultato = new DateTime(hexToDec(year) + 2000, hexToDec(month), hexToDec(day), hexToDec(hour), hexToDec(min), hexToDec(sec));
            }
            catch (ArgumentOutOfRangeException)
            {
                risultato = DateTime.MinValue;
            }
            return risultato;
        }

    }
}
