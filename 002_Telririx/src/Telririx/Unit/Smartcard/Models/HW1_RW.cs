using System;
using System.IO;

namespace Telririx.Unit.Smartcard.Models
{
    /// <summary>
    /// The licence's running state (30 bytes, kept twice on the card at offsets 96 and 126):
    /// when it started, when it was last used and the seconds left, used and written.
    /// </summary>
    public class HW1_RW
    {
        private const int Size = 30;

        /// <summary>
        /// A licence starts when its start time is first written; a new card's is MinValue.
        /// </summary>
        public bool HasStarted { get { return WhenStarted != DateTime.MinValue; } }
        public DateTime WhenStarted { get; set; }
        public DateTime LastAccess { get; set; }
        public int SecondsRemaining { get; set; }
        public int SecondsUsed { get; set; }

        /// <summary>
        /// Counts the writes, so that the newer of the two copies can be told.
        /// </summary>
        public int SecondsLost { get; set; }

        public HW1_RW()
        {
        }

        public HW1_RW(byte[] data)
        {
            using (BinaryReader reader = CardBlock.Open(data, Size))
            {
                WhenStarted = CardBlock.ReadTime(reader);
                LastAccess = CardBlock.ReadTime(reader);
                SecondsRemaining = reader.ReadInt32();
                SecondsUsed = reader.ReadInt32();
                SecondsLost = reader.ReadInt32();
            }
        }

        public byte[] ToBytes()
        {
            return CardBlock.Make(Size, writer =>
            {
                CardBlock.WriteTime(writer, WhenStarted);
                CardBlock.WriteTime(writer, LastAccess);
                writer.Write(SecondsRemaining);
                writer.Write(SecondsUsed);
                writer.Write(SecondsLost);
            });
        }
    }
}
