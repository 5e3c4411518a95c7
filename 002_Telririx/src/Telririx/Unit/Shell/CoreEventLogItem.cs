namespace Telririx.Unit.Shell
{
    /// <summary>
    /// One row of an event file, as text: the fields of the row that CoreEventLog.Add writes, in
    /// that order after the id.
    /// </summary>
    public class CoreEventLogItem
    {
        public long eId;
        public string timestamp;
        public string checksum;
        public string version;
        public string companyId;
        public string siteId;
        public string category;
        public string source;
        public string data;

        public CoreEventLogItem(long eId)
        {
            this.eId = eId;
        }
    }
}
