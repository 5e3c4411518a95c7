using System;
using System.IO;
using System.Text;

namespace Telririx.Unit.Smartcard.Models
{
    /// <summary>
    /// Reads and writes the fixed-size blocks of the licence card: numbers little-endian, texts
    /// in ASCII padded with zeros, times as UTC ticks.
    /// </summary>
    internal static class CardBlock
    {
        /// <summary>
        /// A reader over a block read from the card; throws when the block is short.
        /// </summary>
        public static BinaryReader Open(byte[] data, int size)
        {
            if (data == null || data.Length < size)
                throw new ArgumentException("Card block shorter than " + size + " bytes");
            return new BinaryReader(new MemoryStream(data, 0, size));
        }

        /// <summary>
        /// The block that write fills, padded with zeros to size.
        /// </summary>
        public static byte[] Make(int size, Action<BinaryWriter> write)
        {
            byte[] data = new byte[size];
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(data)))
            {
                write(writer);
            }
            return data;
        }

        public static string ReadText(BinaryReader reader, int length)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(length)).TrimEnd('\0');
        }

        /// <summary>
        /// Writes text in length bytes; a longer text is cut, a null one is empty.
        /// </summary>
        public static void WriteText(BinaryWriter writer, string text, int length)
        {
            byte[] bytes = new byte[length];
            Encoding.ASCII.GetBytes(text ?? "", 0, Math.Min((text ?? "").Length, length), bytes, 0);
            writer.Write(bytes);
        }

        /// <summary>
        /// Throws on ticks out of range, such as an unwritten card's.
        /// </summary>
        public static DateTime ReadTime(BinaryReader reader)
        {
            return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        public static void WriteTime(BinaryWriter writer, DateTime time)
        {
            writer.Write(time.Ticks);
        }
    }
}
