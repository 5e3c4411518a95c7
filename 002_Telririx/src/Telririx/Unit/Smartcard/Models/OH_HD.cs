/*
 * Converts the card header's 16-byte block to and from properties through CardBlock: two 2-byte
 * ASCII codes, then two little-endian 32-bit numbers, so the last 4 bytes are left zero on write.
 */
using System.IO;

namespace Telririx.Unit.Smartcard.Models
{
    /// <summary>
    /// The card's header (16 bytes at offset 32): who issued it, the application and version
    /// whose licence it holds, and the card's number.
    /// </summary>
    public class OH_HD
    {
        private const int Size = 16;

        public string IssuerCode { get; set; }
        public string ApplicationCode { get; set; }
        public int ApplicationVersion { get; set; }
        public int SmartcardID { get; set; }

        public OH_HD()
        {
        }

        public OH_HD(byte[] data)
        {
            using (BinaryReader reader = CardBlock.Open(data, Size))
            {
                // ReadText drops trailing zeros, so a one-letter code written by WriteText reads
                // back as one letter.
                IssuerCode = CardBlock.ReadText(reader, 2);
                ApplicationCode = CardBlock.ReadText(reader, 2);
                ApplicationVersion = reader.ReadInt32();
                SmartcardID = reader.ReadInt32();
            }
        }

        public byte[] ToBytes()
        {
            return CardBlock.Make(Size, writer =>
            {
                // A code longer than two characters is cut to its first two.
                CardBlock.WriteText(writer, IssuerCode, 2);
                CardBlock.WriteText(writer, ApplicationCode, 2);
                writer.Write(ApplicationVersion);
                writer.Write(SmartcardID);
            });
        }
    }
}
