namespace Telririx.Unit.Library
{
    /// <summary>
    /// The installed software edition, as config.xml names it (e.g. "4.2.1").
    /// </summary>
    public class Edition
    {
        private readonly string softwareEdition;

        public Edition(string softwareEdition)
        {
            this.softwareEdition = softwareEdition;
        }

        public override string ToString()
        {
            return this.softwareEdition;
        }
    }
}
