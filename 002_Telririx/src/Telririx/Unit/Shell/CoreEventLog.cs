/*
 * Keeps an append-only event log as tab-separated text files in one folder, each named by the id
 * of its first row plus ".evt" and holding up to 1000 rows. The constructor indexes the existing
 * files into listLogFileInfo, sorted by first id, and resumes the id sequence from the newest one.
 * Add then appends each row to the current file or opens a new one. The query methods read files
 * back through ReadEventsFromFile and filter the parsed rows. Summarize replays usage rows written
 * since the newest SUMMARY row into per-app counters and passes an updated summary on as XML, and
 * Archive renames old files once such a summary exists. listLogFileInfo, sequence and the
 * current-file counters are the state the write and query paths share.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Globalization;
using System.Xml;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class CoreEventLog
    {
        /// <summary>
        /// Rows end with CRLF and fields are separated by a tab; ReadEventsFromFile splits each
        /// line on tabs by position, so a stray tab inside a field shifts every later field along.
        /// </summary>
        public const string RowDelimiter = "\r\n";
        public const string FieldDelimiter = "\t";

        /// <summary>
        /// Taken from Core.Instance at construction; used to log read failures, to supply the
        /// configuration value written into each row and to pass new summaries on.
        /// </summary>
        private Core core;
        
        /// <summary>
        /// Folder scanned at construction and combined with the first id to name every new file;
        /// Delete empties it.
        /// </summary>
        private string logFolder;
        /// <summary>
        /// Taken by Add, ReadEventsFromFile and Delete, so within this process a read does not meet
        /// a row half way through being appended.
        /// </summary>
        private object writeLock = new object();
        private const string fileSuffix = ".evt";
        /// <summary>
        /// A file takes no more rows once rowsInThisFile reaches this count; it is also the number
        /// of events the error, payout and play queries ask for.
        /// </summary>
        private const int eventsPerFile = 1000;
        /// <summary>
        /// Index of the event files, sorted by first id after IndexFiles; Add appends new entries,
        /// so the last entry is the file currently written.
        /// </summary>
        private List<CoreEventLogFileInfo> listLogFileInfo;
        /// <summary>
        /// Id the next row receives; Add writes it into the row and then increments it.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Rows in the current file; compared with eventsPerFile to decide when a new file starts.
        /// </summary>
        private int rowsInThisFile;
        /// <summary>
        /// Id of the first row of the current file, which is also the current file's name without
        /// the suffix.
        /// </summary>
        private long firstIdInThisFile;

        /// <summary>
        /// Set by each ReadEventsFromFile call when the file just read holds a LOAD|BBTRAILEXPIRED
        /// row and cleared at the start of the next read, so IndexFiles must test it right after
        /// reading that same file.
        /// </summary>
        private bool needsCompacting;

        /// <summary>
        /// Index entry for one event file: its path, row count and first and last row ids.
        /// CompareTo orders entries by firstId so List.Sort puts files in id order.
        /// </summary>
        public class CoreEventLogFileInfo: IComparable
        {
            public string fileName;
            public int rows;
            public long firstId;
            public long lastId;

            public CoreEventLogFileInfo(string fileName)
            {
                this.fileName = fileName;
                this.rows = 0;
                // -1 marks ids not yet known; IndexFiles and Add overwrite both before the entry
                // is used.
                this.firstId = -1;
                this.lastId = -1;
            }

            #region IComparable Members

            public int CompareTo(object rhs)
            {
                // The cast throws for any other type; the index list is typed to this class, so
                // Sort only passes entries of it.
                CoreEventLogFileInfo other = (CoreEventLogFileInfo)rhs;

                return this.firstId.CompareTo(other.firstId);
            }

            #endregion
        }

        /// <summary>
        /// Usage counters for one app id, accumulated by Summarize from CUSE, BUSE, CADD and BADD
        /// rows and restored by DeserializeSummary.
        /// </summary>
        public class ContentPerformanceItem
        {
            public string appId;
            public int cuse;
            public int buse;
            public int cadd;
            public int badd;

            public double targetPayout;

            public ContentPerformanceItem(string appId)
            {
                this.appId = appId;
            }
          
            public override string ToString()
            {
                // Writes the counters in the order cuse, buse, badd, cadd: for cuse 1, buse 2,
                // cadd 3, badd 4 this gives "1,2,4,3".
                return this.cuse.ToString() + "," + this.buse.ToString() + "," + this.badd.ToString() + "," + this.cadd.ToString();
            }

        }

        /// <summary>
        /// Time span and per-app counters of a summary; Hashtable maps an app id string to its
        /// ContentPerformanceItem.
        /// </summary>
        public class PeriodSummary
        {
            public DateTime From;
            public DateTime To;
            public Hashtable Hashtable;
        }


        /// <summary>
        /// Holds only the all-time period, which SerializeSummary writes as the Period with id
        /// EVER.
        /// </summary>
        public class Summary
        {
            public PeriodSummary EverSummary;
        }

        /// <summary>
        /// IndexFiles must run first because it builds listLogFileInfo, whose last entry after
        /// sorting is the file with the highest first id and the one appends continue into.
        /// </summary>
        public CoreEventLog(string logFolder)
        {
            core = Core.Instance;

            this.logFolder = logFolder;

            // Index files that are in the log directory
            int remainder = IndexFiles();

            // remainder is -1 when the folder holds no .evt files.
            if (remainder >= 0)
            {
                // Example: a last file 2000.evt holding ids 2000 to 2456 gives rowsInThisFile 457
                // and a next id of 2457, so the next 543 rows still go to that file.
                rowsInThisFile = listLogFileInfo[remainder].rows;
                if (rowsInThisFile > 0)
                {
                    this.firstIdInThisFile = listLogFileInfo[remainder].firstId;
                    this.sequence = this.listLogFileInfo[remainder].lastId + 1;
                }
                else
                {
                    // A last file with no rows resumes with the file id set to 0 and the next id
                    // at 1.
                    this.firstIdInThisFile = 0;
                    sequence = this.firstIdInThisFile+1;
                }
            }
            else
            {
                // With no files everything starts at zero, and the empty index makes the first Add
                // open 0.evt.
                this.rowsInThisFile = 0;
                this.firstIdInThisFile = 0;
                this.sequence = 0;
            }
        }

        /// <summary>
        /// Removes every file in the folder whatever its extension, archived .arc files included,
        /// and empties the index. sequence and rowsInThisFile are kept, so the next Add sees an
        /// empty index and opens a new file named after the current sequence instead of restarting
        /// at 0.
        /// </summary>
        public void Delete()
        {
            lock (this.writeLock)
            {
                // Open directory
                DirectoryInfo di = new DirectoryInfo(this.logFolder);

                // Delete the files
                foreach (FileInfo fi in di.GetFiles())
                {
                    File.Delete(fi.FullName);
                }

                this.listLogFileInfo.Clear();
            }
        }

        /// <summary>
        /// Reading returns the id the next row will get. Setting it replaces the sequence and then
        /// logs an INFO notice through Add, so the notice takes the new value. After setting 500
        /// the notice is written as id 500 and the property then reads 501. The notice goes to
        /// whichever file Add picks, which is the current one while it has room and still exists.
        /// </summary>
        public long NextEventId
        {
            get
            {
                return this.sequence;
            }

            set
            {
                long currentId = this.sequence;

                this.sequence = value;

                string s = string.Format("CoreEventLog Sequence changed from {0} to {1}. " +
                    "This may be caused by the client's event log being deleted or two units using the same unitId",
                    currentId, value);

                CoreEvent e = new CoreEvent();
                e.Category = CoreCategory.INFO;
                e.Source = CoreSource.CORE;
                e.TransactionId = 0;

                e.Message = s;

                Add(e);
            }
        }
        /// <summary>
        /// Raised with a progress text when a file is compacted during indexing; CompactEventFile
        /// checks it for null first, because it has no handler when nobody subscribed.
        /// </summary>
        public event EventMessageHandler OnEventMessage;

        /// <summary>
        /// Builds listLogFileInfo by reading every .evt file in full to get its row count and first
        /// and last ids. It compacts any file holding LOAD|BBTRAILEXPIRED rows and then sorts the
        /// entries by first id. Returns the index of the last entry, or -1 when there are none.
        /// </summary>
        private int IndexFiles()
        {
            int fileNo = 0;
            int lastFileNo = -1;
            int nFilesCompacted = 0;

            this.listLogFileInfo = new List<CoreEventLogFileInfo>();

            DirectoryInfo di = new DirectoryInfo(this.logFolder);
            // Only the top level and only the .evt suffix are indexed, so compaction copies (.cvt)
            // and archived files (.arc) are left out.
            FileInfo[] fi = di.GetFiles("*" + fileSuffix, SearchOption.TopDirectoryOnly);

            foreach (FileInfo f in fi)
            {
                int n;
                if (int.TryParse(Path.GetFileNameWithoutExtension(f.Name), out n))
                {
                    if (n > lastFileNo)
                    {
                        lastFileNo = n;
                    }
                }

                // Every .evt file is indexed whether or not its name is a number; the order comes
                // from the ids read, not from the name.
                CoreEventLogFileInfo efi = new CoreEventLogFileInfo(f.FullName);
                List<CoreEventLogItem> elist = ReadEventsFromFile(f.FullName);

                // Save row count
                efi.rows = elist.Count;

                // Save first and last numers
                if (elist.Count > 0)
                {
                    efi.firstId = elist[0].eId;
                    efi.lastId = elist[elist.Count - 1].eId;
                }
                else
                {
                    // An empty file is recorded with first and last id 0, which sorts it before
                    // files with positive ids.
                    efi.firstId = 0;
                    efi.lastId = 0;
                }

                listLogFileInfo.Add(efi);
                fileNo++;

                // needsCompacting reflects the ReadEventsFromFile call above, so it belongs to
                // this file. Compaction corrects the entry's rows, while firstId and lastId keep
                // the values read before compaction.
                if (this.needsCompacting)
                {
                    CompactEventFile(efi, elist);
                    nFilesCompacted++;
                    if (nFilesCompacted >= 20)
                    {
                        nFilesCompacted = 0;
                    }
                }
            }

            // Sorting is needed because GetFiles promises no order, while the constructor and Add
            // treat the last entry as the newest file.
            listLogFileInfo.Sort();

            return listLogFileInfo.Count - 1;  // Zero-indexed
        }

        /// <summary>
        /// Rewrites one file without its LOAD|BBTRAILEXPIRED rows. The kept rows go to a sibling
        /// file with the .cvt extension; the original is then deleted and the copy takes its name.
        /// </summary>
        private void CompactEventFile(CoreEventLogFileInfo efi, List<CoreEventLogItem> elist)
        {
            if (OnEventMessage != null)
            {
                OnEventMessage(String.Format("Compacting...{0}",Path.GetFileName(efi.fileName)));
            }

            // Path.ChangeExtension adds the dot, so 1000.evt becomes 1000.cvt in the same folder.
            string fname = Path.ChangeExtension(efi.fileName, "cvt");
            // Get the event log
            StreamWriter dest = new StreamWriter(fname);

            int rows = 0;

            foreach (CoreEventLogItem ei in elist)
            {
                // Leave out LOAD|BBTRAILEXPIRED events
                if (ei.data == null || !ei.data.StartsWith("LOAD|BBTRAILEXPIRED"))
                {
                    rows++;
                    dest.Write("{0}", ei.eId);
                    // Each field is written only while every earlier one is present, matching how
                    // ReadEventsFromFile fills them, so a kept row is written back with as many
                    // fields as it was read with.
                    if (ei.timestamp != null)
                    {
                        dest.Write("\t{0}", ei.timestamp);
                        if (ei.checksum != null)
                        {
                            dest.Write("\t{0}", ei.checksum);
                            if (ei.version != null)
                            {
                                dest.Write("\t{0}", ei.version);
                                if (ei.companyId != null)
                                {
                                    dest.Write("\t{0}", ei.companyId);
                                    if (ei.siteId != null)
                                    {
                                        dest.Write("\t{0}", ei.siteId);
                                        if (ei.category != null)
                                        {
                                            dest.Write("\t{0}", ei.category);
                                            if (ei.source != null)
                                            {
                                                dest.Write("\t{0}", ei.source);
                                                if (ei.data != null)
                                                {
                                                    dest.Write("\t{0}", ei.data);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // A line break ends every kept row, including one whose id was its only field.
                    dest.WriteLine();
                }
            }
            dest.Close();

            // Only the row count is corrected here.
            efi.rows = rows;

            // Delete old one
            File.Delete(efi.fileName);

            // Rename the new one
            File.Move(fname, efi.fileName);
        }

        /// <summary>
        /// Parses a file into items, one per line whose first tab-separated field is an Int32,
        /// filling the later fields in order for as many as the line has. Blank lines and lines
        /// with a non-numeric first field are skipped. Any exception, such as a missing file, is
        /// logged through core.Logger and the rows parsed so far are returned.
        /// </summary>
        private List<CoreEventLogItem> ReadEventsFromFile(string fname)
        {
            // Cleared on every call, so the flag only ever describes the file this call reads.
            this.needsCompacting = false;

            List<CoreEventLogItem> elist = new List<CoreEventLogItem>();

            // Synchronise access
            lock (this.writeLock)
            {
                StreamReader reader = null;

                try
                {
                    // Get the event log
                    reader = new StreamReader(fname);
                    // Process the records in it
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Strips NUL characters and spaces from both ends of the line, so padding
                        // does not end up in the id or the last field.
                        line = line.Trim("\0 ".ToCharArray());

                        string[] s = line.Split("\t".ToCharArray());

                        if (s.Length > 0)
                        {
                            int eventId;
                            if (Int32.TryParse(s[0], out eventId))
                            {
                                CoreEventLogItem item = new CoreEventLogItem(eventId);
                                if (s.Length > 1)
                                {
                                    item.timestamp = s[1];
                                    if (s.Length > 2)
                                    {
                                        item.checksum = s[2];
                                        if (s.Length > 3)
                                        {
                                            item.version = s[3];
                                            if (s.Length > 4)
                                            {
                                                item.companyId = s[4];
                                                if (s.Length > 5)
                                                {
                                                    item.siteId = s[5];
                                                    if (s.Length > 6)
                                                    {
                                                        item.category = s[6];
                                                        if (s.Length > 7)
                                                        {
                                                            item.source = s[7];
                                                            if (s.Length > 8)
                                                            {
                                                                item.data = s[8];
                                                                // [01/05/2014] reduce event log
                                                                if (item.data.StartsWith("LOAD|BBTRAILEXPIRED"))
                                                                {
                                                                    // Force compaction when finished reading the file
                                                                    this.needsCompacting = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                elist.Add(item);
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    core.Logger.Write("Eventlog.ReadEventsFromFile - Exception: " + e.Message);
                }
                finally
                {
                    if (reader != null) 
                    {
                        reader.Close();
                    }
                }
            }
            return elist;
        }

        // Note low level, writes just the data point, caller must format the log line with EventId
        // Do not call outside this class
        private Int64 Add(string data)
        {
            // Create return value before updating
            Int64 rv = sequence;

            // Synchronise access
            lock (this.writeLock)
            {
                // Decide on write file
                string fname;

                // A new file starts when the current one holds eventsPerFile rows or the index is
                // empty. Example: with 0.evt holding ids 0 to 999, rowsInThisFile is 1000 and
                // sequence is 1000, so the row goes to 1000.evt. An index entry with first and
                // last id 1000 and one row is added for it.
                if (this.rowsInThisFile >= eventsPerFile || this.listLogFileInfo.Count == 0)
                {
                    // Current file is full or empty, start the next file
                    this.firstIdInThisFile = this.sequence;
                    this.rowsInThisFile = 0;

                    fname = Path.Combine(this.logFolder, firstIdInThisFile.ToString() + fileSuffix);

                    CoreEventLogFileInfo efi = new CoreEventLogFileInfo(fname);
                    efi.firstId = this.firstIdInThisFile;
                    efi.lastId = this.firstIdInThisFile;
                    efi.rows = 1;
                    this.listLogFileInfo.Add(efi);
                }
                else
                {
                    fname = Path.Combine(this.logFolder, firstIdInThisFile.ToString() + fileSuffix);
                    // The current file is taken to be the last index entry, so that entry's lastId
                    // and rows follow each append.
                    if (File.Exists(fname))
                    {
                        // Update the current file's info
                        int ix = listLogFileInfo.Count - 1;
                        this.listLogFileInfo[ix].lastId = this.sequence;
                        this.listLogFileInfo[ix].rows++;
                    }
                    else
                    {
                        // The file is missing, start the next file

                        this.firstIdInThisFile = this.sequence;
                        // A current file that has been renamed or removed, for instance by
                        // Archive, is not written again; a new file named after the current
                        // sequence starts instead.
                        this.rowsInThisFile = 0;

                        fname = Path.Combine(this.logFolder, firstIdInThisFile.ToString() + fileSuffix);

                        CoreEventLogFileInfo efi = new CoreEventLogFileInfo(fname);
                        efi.firstId = this.firstIdInThisFile;
                        efi.lastId = this.firstIdInThisFile;
                        efi.rows = 1;
                        this.listLogFileInfo.Add(efi);
                    }
                }

                // The writer opens in append mode and is closed after each row, so every row is
                // flushed to the file before the lock is released.
                StreamWriter writer = new StreamWriter(fname, true);
                TextWriter tw = TextWriter.Synchronized(writer);

                tw.Write(this.sequence.ToString());
                tw.Write(FieldDelimiter);
                tw.Write(data);
                tw.Write(RowDelimiter);

                tw.Flush();
                // The id and row count advance only after the row has been written and flushed.
                this.sequence += 1;
                this.rowsInThisFile++;

                tw.Close();
            }
            // Returns the id of the row just written, as sequence stood on entry.
            return rv;
        }

        /// <summary>
        /// Formats a CoreEvent into one row and returns its id, or 0 for TRACE events, which are
        /// not written. After the id the row holds the local time in round-trip format, the core's
        /// event configuration, the literal 1, the company id, the transaction id, the category,
        /// the source and the message. ReadEventsFromFile reads these back as timestamp, checksum,
        /// version, companyId, siteId, category, source and data.
        /// </summary>
        public Int64 Add(CoreEvent coreEvent)
        {
            Int64 rv = 0;

            if (coreEvent.Category != CoreCategory.TRACE)
            {
                StringBuilder sb = new StringBuilder();
                // DateTime.Now in "o" format carries the local offset, which Summarize and Archive
                // parse and adjust to UTC.
                sb.Append(DateTime.Now.ToString("o"));
                sb.Append(FieldDelimiter);
                sb.Append(core.GetCoreEventConfiguration());
                sb.Append(FieldDelimiter);
                sb.Append("1");
                sb.Append(FieldDelimiter);
                sb.Append(coreEvent.CompanyId.ToString());
                sb.Append(FieldDelimiter);
                sb.Append(coreEvent.TransactionId.ToString());
                sb.Append(FieldDelimiter);
                sb.Append(coreEvent.Category);
                sb.Append(FieldDelimiter);
                sb.Append(coreEvent.Source);
                sb.Append(FieldDelimiter);
                // A tab or line break would split the row, so each is written as a space.
                sb.Append(coreEvent.Message?.Replace("\r\n", " ").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));

                rv = Add(sb.ToString());

                // Update return value
                coreEvent.TransactionId = rv;
            }

            return rv;
        }

        /// <summary>
        /// Returns up to qty events with ids from firstId upward, in index order. A file is read
        /// only if its id range contains the next wanted id. After each match the wanted id moves
        /// to one past it, so reading carries on into the next file when that file's first id
        /// continues the run. The count is checked after adding, so a qty of zero or less still
        /// returns one event when any matches.
        /// </summary>
        public List<CoreEventLogItem> GetEventsById(Int64 firstId, int qty)
        {
            List<CoreEventLogItem> elist = new List<CoreEventLogItem>();

            // If the id is negative get the last N events - but not before 0
            if (firstId < 0)
            {
                // Example: with sequence 2500, firstId -1000 becomes 1500; with sequence 300 it is
                // clamped to 0.
                firstId = Math.Max(this.sequence + firstId, 0);
            }

            foreach (CoreEventLogFileInfo efi in listLogFileInfo)
            {
                if (efi.firstId <= firstId && efi.lastId >= firstId)
                {
                    List<CoreEventLogItem> elistfile = ReadEventsFromFile(efi.fileName);

                    // Full enumeration
                    foreach (CoreEventLogItem ei in elistfile)
                    {
                        if (ei.eId >= firstId)
                        {
                            elist.Add(ei);
                            firstId = ei.eId + 1;

                            if (--qty <= 0)
                            {
                                return elist;
                            }
                        }
                    }
                }
            }

            return elist;
        }

        /// <summary>
        /// Lists ERROR and EXCEPTION events newest first, up to qty of them. It stops at the latest
        /// ERRLOG CLEARED event and includes that event. The last 1000 events are scanned.
        /// </summary>
        public List<CoreEventLogItem> GetEventsForErrorLog(int qty)
        {
            // The ERRLOG CLEARED test runs before the category test, so the cleared marker ends
            // the scan whatever its category, even when fewer than qty errors were found.
            List<CoreEventLogItem> elist = new List<CoreEventLogItem>();

            // Get the last thousand events
            List<CoreEventLogItem> alllist = GetEventsById(-1000, eventsPerFile);
            int n = 0;

            // Work backwards and find last event and any exceptions
            for (int ix = alllist.Count-1; ix >= 0; ix--)
            {
                CoreEventLogItem ei = alllist[ix];
                if (ei.source == CoreSource.ERRLOG.ToString() && ei.data == "CLEARED")
                {
                    // Include the cleared event
                    elist.Add(ei);
                    break;
                }
                else if (ei.category == "ERROR" || ei.category == "EXCEPTION")
                {
                    elist.Add(ei);
                    // n is incremented after adding, so a qty of 0 still yields one error.
                    if (++n >= qty)
                    {
                        break;
                    }
                }
            }

            return elist;
        }

        /// <summary>
        /// Returns up to qty CASHFLOW events whose data begins with PAYOUT, newest first, taken
        /// from the last 1000 events.
        /// </summary>
        public List<CoreEventLogItem> GetEventsForLastPayouts(int qty)
        {
            List<CoreEventLogItem> elist = new List<CoreEventLogItem>();

            // Get the last thousand events
            List<CoreEventLogItem> alllist = GetEventsById(-1000, eventsPerFile);
            int n = 0;

            // Work backwards and find last n payouts
            for (int ix = alllist.Count - 1; ix >= 0; ix--)
            {
                CoreEventLogItem ei = alllist[ix];
                if (ei.category == "CASHFLOW" && ei.data.StartsWith("PAYOUT"))
                {
                    elist.Add(ei);
                    if (++n >= qty)
                    {
                        break;
                    }
                }
            }

            return elist;
        }

        /// <summary>
        /// Returns up to qty PLAY events whose data begins with ENDPLAY, newest first, taken from
        /// the last 1000 events.
        /// </summary>
        public List<CoreEventLogItem> GetEventsForLastPlays(int qty)
        {
            List<CoreEventLogItem> elist = new List<CoreEventLogItem>();

            // Get the last events
            List<CoreEventLogItem> alllist = GetEventsById(-1000, eventsPerFile);
            int n = 0;

            // Work backwards and find last n plays
            for (int ix = alllist.Count - 1; ix >= 0; ix--)
            {
                CoreEventLogItem ei = alllist[ix];
                if (ei.category == "PLAY" && ei.data.StartsWith("ENDPLAY"))
                {
                    elist.Add(ei);
                    if (++n >= qty)
                    {
                        break;
                    }
                }
            }

            return elist;
        }

        /// <summary>
        /// Serialises what GetEventsById returns as an Events element holding one Event element per
        /// row, with child elements named after the fields. No XML declaration is written, so the
        /// text starts with the Events tag. A negative firstId selects the last events, as in
        /// GetEventsById.
        /// </summary>
        public string GetEventsForServerAsXml(Int64 firstId, int qty)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            List<CoreEventLogItem> alllist = GetEventsById(firstId, qty);
            writer.WriteStartElement("Events");

            foreach (CoreEventLogItem ei in alllist)
            {
                writer.WriteStartElement("Event");
                writer.WriteElementString("EventID", ei.eId.ToString());
                // For rows written by Add(CoreEvent), Checksum, Version and SiteId carry the
                // configuration value, the literal 1 and the transaction id, because fields are
                // read by position.
                writer.WriteElementString("WhenRaised", ei.timestamp.ToString());
                writer.WriteElementString("Checksum", ei.checksum);
                writer.WriteElementString("Version", ei.version);
                writer.WriteElementString("CompanyId", ei.companyId);
                writer.WriteElementString("SiteId", ei.siteId);
                writer.WriteElementString("Category", ei.category);
                writer.WriteElementString("Source", ei.source);
                writer.WriteElementString("Data", ei.data);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            return sw.ToString();
        }

		/// <summary>
		/// Reads every indexed file in full. It keeps events whose timestamp parses and falls from
		/// dtStart up to but not including dtEnd, so adjacent periods share no event. Rows whose
		/// timestamp does not parse are dropped.
		/// </summary>
		public List<CoreEventLogItem> GetEventsForPeriod(DateTime dtStart, DateTime dtEnd)
		{
			List<CoreEventLogItem> elist = new List<CoreEventLogItem>();

			foreach (CoreEventLogFileInfo efi in listLogFileInfo)
			{
				List<CoreEventLogItem> elistfile = ReadEventsFromFile(efi.fileName);

				// Full enumeration
				foreach (CoreEventLogItem ei in elistfile)
				{
					DateTime dt;
					// TryParse uses the current culture and converts a round-trip timestamp with
					// an offset to local time, so dtStart and dtEnd are compared as local times.
					if(DateTime.TryParse(ei.timestamp,out dt))
					{
						if(dt >= dtStart && dt < dtEnd)
						{
							elist.Add(ei);
						}
					}
				}
			}

			return elist;
		}

        /// <summary>
        /// Brings the all-time usage summary up to date. It finds the newest SUMMARY row whose XML
        /// parses and replays every row from that row onward into per-app counters. If any usage
        /// row followed the last summary met, the updated summary goes to core.CreateCoreEvent as
        /// XML. Without an earlier summary the replay starts at the first row of the first file
        /// with empty counters.
        /// </summary>
        public Summary Summarize()
        {
            Summary summary = null;
            int startIx = 0;
            int startRow = 0;
            bool foundPrevious = false;

            // Find last saved summary
            for (int ix = listLogFileInfo.Count - 1; !foundPrevious && ix >= 0; ix--)
            {
                List<CoreEventLogItem> elist = ReadEventsFromFile(listLogFileInfo[ix].fileName);
                for (int ixe = elist.Count - 1; ixe >= 0; ixe--)
                {
                    CoreEventLogItem ei = elist[ixe];
                    if (ei.category == CoreCategory.SUMMARY.ToString())
                    {
                        summary = DeserializeSummary(ei.data);
                        if (summary != null)
                        {
                            foundPrevious = true;
                            // startIx and startRow point at the summary row itself, so the replay
                            // below meets it again and reloads it as the running summary.
                            startIx = ix;
                            startRow = ixe;
                            break;
                        }
                    }
                }
            }

            // With no parseable SUMMARY row the counters start empty, and startIx and startRow
            // stay 0.
            if (summary == null)
            {
                // Create new summary
                summary = new Summary();
                summary.EverSummary = new PeriodSummary();
                summary.EverSummary.Hashtable = new Hashtable();
            }

            // Everything from here gets applied to the ever summary
            Hashtable appStats = summary.EverSummary.Hashtable;

            bool nothingNew = true;

            CultureInfo invariant = CultureInfo.InvariantCulture;

            // ts_eventlogstart begins at the current time so any earlier timestamp lowers it;
            // ts_eventlogend begins at DateTime.MinValue so any timestamp raises it, and it stays
            // there when none parses.
            DateTime ts_now = DateTime.UtcNow;
            DateTime ts_eventlogstart = ts_now;
            DateTime ts_eventlogend = DateTime.MinValue;

            // Process the event files since the summary
            for (int ix = startIx; ix < listLogFileInfo.Count; ix++)
            {
                CoreEventLogFileInfo efi = listLogFileInfo[ix];
                List<CoreEventLogItem> elist = ReadEventsFromFile(efi.fileName);

                // The inner loop is bounded by the rows read, not by efi.rows, the index count:
                // a file archived or read partly holds fewer rows than the index says.
                for (int ixe = (ix == startIx ? startRow : 0); ixe < elist.Count; ixe++)
                {
                    CoreEventLogItem ei = elist[ixe];

                    DateTime ts;
					// Only round-trip timestamps count. A summary row's own timestamp is taken
					// here before its From value resets the start below.
					if(DateTime.TryParseExact(ei.timestamp,"o",invariant,DateTimeStyles.AdjustToUniversal,out ts))
                    {
                        if (ts < ts_eventlogstart)
                        {
                            ts_eventlogstart = ts;
                        }
                        if (ts > ts_eventlogend)
                        {
                            ts_eventlogend = ts;
                        }
                    }

                    if (ei.category == CoreCategory.SUMMARY.ToString())
                    {
                        Summary ps = DeserializeSummary(ei.data);
                        if (ps != null)
                        {
                            // A summary met during the replay, the starting one included, replaces
                            // the running one. Counts from earlier rows are dropped and counting
                            // restarts from its stored totals. nothingNew is reset, so only usage
                            // after the last summary triggers a new one.
                            summary = ps;
                            // The usage after it is counted into this summary.
                            appStats = summary.EverSummary.Hashtable;
                            ts_eventlogstart = summary.EverSummary.From;
                            nothingNew = true;
                        }
                    }
                    else
                    {
                        string data = ei.data;
                        if (!string.IsNullOrEmpty(data))
                        {
                            try
                            {
                                // Usage rows hold comma-separated data: command, quantity, app id.
                                // Example: "CUSE,3,app7" adds 3 to app7's cuse. A missing or
                                // non-numeric quantity counts as 0, and a missing app id files the
                                // count under the empty string.
                                string[] param = data.Split(",".ToCharArray());
                                if (param.Length > 0)
                                {
                                    string cmd = param[0];
                                    // Any other command is ignored, and a row whose data throws
                                    // while being handled is skipped by the empty catch below.
                                    if (cmd == "CUSE" || cmd == "BUSE" || cmd == "CADD" || cmd == "BADD")
                                    {
                                        string appid = "";
                                        int qty = 0;
                                        if (param.Length > 1)
                                        {
                                            Int32.TryParse(param[1], out qty);
                                        }
                                        if (param.Length > 2)
                                        {
                                            appid = param[2];
                                        }

                                        ContentPerformanceItem pi;
                                        if (appStats.ContainsKey(appid))
                                        {
                                            pi = (ContentPerformanceItem)appStats[appid];
                                        }
                                        else
                                        {
                                            pi = new ContentPerformanceItem(appid);
                                            appStats.Add(appid, pi);
                                        }

                                        switch (param[0])
                                        {
                                            case "CUSE":
                                                pi.cuse += qty;
                                                break;
                                            case "BUSE":
                                                pi.buse += qty;
                                                break;
                                            case "CADD":
                                                pi.cadd += qty;
                                                break;
                                            case "BADD":
                                                pi.badd += qty;
                                                break;
                                        }
                                        nothingNew = false;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            // From is the reloaded summary's From, lowered by any earlier timestamp read after it,
            // or the earliest timestamp when no summary was met; To is the latest timestamp read.
            summary.EverSummary.From = ts_eventlogstart;
            summary.EverSummary.To = ts_eventlogend;

            // When nothing new was counted, the summary is returned without being passed on, so
            // repeated calls add no rows for unchanged totals.
            if (!nothingNew)
            {
                // Save the summary in the event log
                string xml = SerializeSummary(summary);

                CoreEvent ce = new CoreEvent();
                ce.Source = CoreSource.CORE;
                ce.Category = CoreCategory.SUMMARY;
                ce.Message = xml;

                core.CreateCoreEvent(ce);
            }

            return summary;
        }

        /// <summary>
        /// Renames to .arc every indexed file whose first row is more than 90 days old, but only
        /// when the log holds a SUMMARY row that parses. IndexFiles only looks for .evt files, so
        /// archived files drop out of the index the next time the log is constructed. Until then
        /// their entries stay in listLogFileInfo.
        /// </summary>
        public void Archive()
        {
            // Can only delete if uploaded. This requires core to read the 
            // event that was uploaded last.
            Summary summary = null;
            bool found = false;

            // Start with last and read backwards
            for (int ix = listLogFileInfo.Count - 1; !found && ix >= 0; ix--)
            {
                List<CoreEventLogItem> elist = ReadEventsFromFile(listLogFileInfo[ix].fileName);
                for (int ixe = elist.Count - 1; ixe >= 0; ixe--)
                {
                    CoreEventLogItem ei = elist[ixe];
                    if (ei.category == CoreCategory.SUMMARY.ToString())
                    {
                        summary = DeserializeSummary(ei.data);
                        if (summary != null)
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }

            if (summary != null)
            {
                CultureInfo invariant = CultureInfo.InvariantCulture;

                DateTime now = DateTime.UtcNow;
                // Age is judged by the first row's UTC timestamp, so a file whose first row is 91
                // days old is moved even if its later rows are recent.
                DateTime limit = now.AddDays(-90);

                foreach (CoreEventLogFileInfo efi in listLogFileInfo)
                {
                    bool move = true;

                    List<CoreEventLogItem> elist = ReadEventsFromFile(efi.fileName);
                    if (elist.Count > 0)
                    {
                        DateTime ts;

                        // Need to read first
                        if (DateTime.TryParseExact(elist[0].timestamp, "o", invariant, DateTimeStyles.AdjustToUniversal, out ts))
                        {
                            if (ts > limit)
                            {
                                move = false;
                            }
                        }
                    }
                    else
                    {
                        move = false;
                    }

                    if (move)
                    {
                        try
                        {
                            // Move the file only if it is greater than 90 days old
                            string nfname = Path.ChangeExtension(efi.fileName, ".arc");

                            // A failed rename, such as one where an .arc file of that name already
                            // exists, is ignored and the file stays in place.
                            File.Move(efi.fileName, nfname);
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Writes a summary as a single-line XML fragment: a Summary element of type A holding the
        /// EVER Period, its from and to times in round-trip format, and one App element per app.
        /// For each app vtp is cuse plus buse and vtw is cadd plus badd, so cuse 2, buse 3, cadd 1
        /// and badd 4 give vtp 5 and vtw 5.
        /// </summary>
        public string SerializeSummary(Summary summary)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            xw.WriteStartElement("Summary");
            xw.WriteStartAttribute("type");
            xw.WriteString("A");
            xw.WriteEndAttribute();
              
            if (summary.EverSummary != null)
            {
                xw.WriteStartElement("Period");
                xw.WriteStartAttribute("id");
                xw.WriteString("EVER");
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("from");
                xw.WriteString(summary.EverSummary.From.ToString("o"));
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("to");
                xw.WriteString(summary.EverSummary.To.ToString("o"));
                xw.WriteEndAttribute();

                if (summary.EverSummary.Hashtable != null)
                {
                    Hashtable ht = summary.EverSummary.Hashtable;

                    xw.WriteStartElement("Apps");

                    // Hashtable key order is not fixed, so App elements may come out in any order.
                    foreach (string appId in ht.Keys)
                    {
                        ContentPerformanceItem pi = (ContentPerformanceItem) ht[appId];

                        int totalPlays = pi.cuse + pi.buse;
                        int weightedPlays = pi.cadd + pi.badd;

                        xw.WriteStartElement("App");
                        xw.WriteStartAttribute("id");
                        xw.WriteString(appId);
                        xw.WriteEndAttribute();
                        xw.WriteStartAttribute("vtp");
                        xw.WriteString(totalPlays.ToString());
                        xw.WriteEndAttribute();
                        xw.WriteStartAttribute("vtw");
                        xw.WriteString(weightedPlays.ToString());
                        xw.WriteEndAttribute();

                        xw.WriteEndElement();
                    }

                    xw.WriteEndElement();
                }

                xw.WriteEndElement();
            }

            xw.WriteEndElement();

            return sw.ToString();
        }

        /// <summary>
        /// Reads back the format SerializeSummary writes. It returns null on malformed XML or a
        /// missing attribute, and a Summary with a null EverSummary when there is no EVER period.
        /// </summary>
        private Summary DeserializeSummary(string xml)
        {
            try
            {
                Summary summary = new Summary();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                XmlNode xNode = xmlDoc.SelectSingleNode("/Summary/Period[@id='EVER']");

                if (xNode != null)
                {
                    summary.EverSummary = new PeriodSummary();
                    // From and To go through culture-sensitive TryParse and are left as
                    // DateTime.MinValue when parsing fails.
                    DateTime.TryParse(xNode.Attributes["from"].Value, out summary.EverSummary.From);
                    DateTime.TryParse(xNode.Attributes["to"].Value, out summary.EverSummary.To);
                    summary.EverSummary.Hashtable = new Hashtable();

                    Hashtable ht = summary.EverSummary.Hashtable;

                    XmlNodeList xNodeList = xNode.SelectNodes("Apps/App");
                    if (xNodeList != null)
                    {
                        foreach (XmlNode appNode in xNodeList)
                        {
                            string appId = appNode.Attributes["id"].Value;
                            string vtp = appNode.Attributes["vtp"].Value;
                            string vtw = appNode.Attributes["vtw"].Value;

                            int qtp = 0;
                            int qtw = 0;

                            Int32.TryParse(vtp, out qtp);
                            Int32.TryParse(vtw, out qtw);
                        
                            ContentPerformanceItem pi; 

                            // A repeated app id in the XML overwrites the earlier values instead
                            // of adding to them.
                            if (ht.ContainsKey(appId))
                            {
                                pi = (ContentPerformanceItem)ht[appId];
                            }
                            else
                            {
                                pi = new ContentPerformanceItem(appId);
                                ht.Add(appId, pi);
                            }

                            // Only the totals come back: vtp lands in cuse and vtw in badd, with
                            // buse and cadd left at 0. So the vtp 5 and vtw 5 example reloads as
                            // cuse 5 and badd 5, and serialising it again yields the same vtp and
                            // vtw.
                            pi.cuse = qtp;
                            pi.badd = qtw;
                        }
                    }
                }

                return summary;
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
