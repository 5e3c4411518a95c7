namespace Telririx.Unit.Library
{
    /// <summary>
    /// The edition id: the digits before the first dot of an edition, e.g. "12345" of
    /// "12345.5". Updates name the edition ids they can patch.
    /// </summary>
    public class EditionID
    {
        /// <summary>
        /// A null, empty or non-numeric prefix (e.g. "Unknown") gives an invalid id.
        /// </summary>
        public EditionID(string edition)
        {
            if (edition == null)
            {
                return;
            }

            int dot = edition.IndexOf('.');
            string id = (dot < 0) ? edition : edition.Substring(0, dot);

            if (id.Length == 0)
            {
                return;
            }

            foreach (char c in id)
            {
                if (c < '0' || c > '9')
                {
                    return;
                }
            }

            this.ID = id;
        }

        /// <summary>
        /// Null when the edition was not valid.
        /// </summary>
        public string ID { get; private set; }

        public bool IsValid
        {
            get { return this.ID != null; }
        }
    }
}
