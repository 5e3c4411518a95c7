/*
 * Converts the licence block read from the card into properties and back, through CardBlock. The
 * byte constructor and ToBytes walk the same fields in the same order, so a block that is read and
 * then written keeps its layout. Four booleans share a single flags byte.
 */
using System;
using System.IO;

namespace Telririx.Unit.Smartcard.Models
{
    /// <summary>
    /// The licence as issued (48 bytes at offset 48, written once): its type, what it is
    /// exclusive to, and how many seconds of play it buys.
    /// </summary>
    public class HW1_WO
    {
        private const int Size = 48;

        /// <summary>
        /// Each flag owns one bit of the flags byte. For example, a byte of 5 (1 | 4) sets edition
        /// and cabinet exclusivity. Other bits are ignored on read and written as zero.
        /// </summary>
        private const byte ExclusiveToEdition = 1;
        private const byte ExclusiveToCompany = 2;
        private const byte ExclusiveToCabinet = 4;
        private const byte Offtime = 8;

        public string LicenseTypeID { get; set; }
        public string EditionID { get; set; }
        /// <summary>
        /// These four can be set only from a card block; a licence built with the empty constructor
        /// writes them all as false.
        /// </summary>
        public bool IsExclusiveToEdition { get; private set; }
        public bool IsExclusiveToCompany { get; private set; }
        public bool IsExclusiveToCabinet { get; private set; }

        /// <summary>
        /// Whether the time the shell was not running counts from the first load on.
        /// </summary>
        public bool IncludeOfftime { get; private set; }
        public int CompanyID { get; set; }
        public short CabinetID { get; set; }

        /// <summary>
        /// Seconds of play the licence buys.
        /// </summary>
        public int Duration { get; set; }
        public DateTime WhenCreated { get; set; }
        public int LicenseFlags { get; set; }
        public int FeatureFlags { get; set; }

        public HW1_WO()
        {
        }

        public HW1_WO(byte[] data)
        {
            using (BinaryReader reader = CardBlock.Open(data, Size))
            {
                // The texts have fixed widths of 3 and 8 bytes, with trailing zeros trimmed; on
                // write, a longer text is cut to fit.
                LicenseTypeID = CardBlock.ReadText(reader, 3);
                EditionID = CardBlock.ReadText(reader, 8);
                byte flags = reader.ReadByte();
                IsExclusiveToEdition = (flags & ExclusiveToEdition) != 0;
                IsExclusiveToCompany = (flags & ExclusiveToCompany) != 0;
                IsExclusiveToCabinet = (flags & ExclusiveToCabinet) != 0;
                IncludeOfftime = (flags & Offtime) != 0;
                CompanyID = reader.ReadInt32();
                CabinetID = reader.ReadInt16();
                Duration = reader.ReadInt32();
                WhenCreated = CardBlock.ReadTime(reader);
                LicenseFlags = reader.ReadInt32();
                FeatureFlags = reader.ReadInt32();
            }
        }

        public byte[] ToBytes()
        {
            // The fields take 3+8+1+4+2+4+8+4+4 = 38 bytes; Make pads the remaining 10 of the 48
            // with zeros.
            return CardBlock.Make(Size, writer =>
            {
                CardBlock.WriteText(writer, LicenseTypeID, 3);
                CardBlock.WriteText(writer, EditionID, 8);
                writer.Write((byte)((IsExclusiveToEdition ? ExclusiveToEdition : 0) | (IsExclusiveToCompany ? ExclusiveToCompany : 0)
                    | (IsExclusiveToCabinet ? ExclusiveToCabinet : 0) | (IncludeOfftime ? Offtime : 0)));
                writer.Write(CompanyID);
                writer.Write(CabinetID);
                writer.Write(Duration);
                CardBlock.WriteTime(writer, WhenCreated);
                writer.Write(LicenseFlags);
                writer.Write(FeatureFlags);
            });
        }
    }
}
