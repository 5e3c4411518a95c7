/*
 * Keeps a set of money and play meters in memory and stores them in a ring of numbered binary
 * files, so an older copy can be loaded when the newest one is unreadable. Init must run first. It
 * picks the most recently written *.bb file and calls Load, which walks backwards through the ring
 * until one file has the right length and a matching checksum; version 0 and 1 files are converted
 * into the current struct. Each counting method adds to five terms at once (Ever, Long, Short,
 * Snap, SinceReboot) under one lock and marks the record dirty. Save writes the whole struct,
 * prefixed by a version number, to the current slot and then moves to the next slot.
 */
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xml = System.Xml;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Callers call Init once with the folder, then update meters and call Save to persist them.
    /// Nothing in this class saves automatically when a value changes, and MetersChanged is raised
    /// only from Save.
    /// </summary>
    public class Blackbox : IBlackbox
    {
        Core core;
        /// <summary>
        /// Byte size of the marshalled BBBlob, computed in Init. Save rejects a serialized buffer
        /// of any other length, and the current-version load path rejects a file body of any other
        /// length.
        /// </summary>
        int SizeOfMeters;

        /// <summary>
        /// Written as the first Int32 of every file. LoadFrom reports any other value through
        /// BlackboxError and then chooses a parser by that value.
        /// </summary>
        const int CurrentVersion = 2;
        /// <summary>
        /// Number of recent coin outcomes kept in CAAcceptLog. CoinAcceptRate returns a percentage
        /// only once this many outcomes have been recorded.
        /// </summary>
        const short CAAcceptLogSize = 30;
        const short NAAcceptLogSize = 30;
        /// <summary>
        /// Keeps only the low 30 bits, one per outcome, so the shift register never holds more than
        /// CAAcceptLogSize results.
        /// </summary>
        const long CAAcceptLogMask = 0x3FFFFFFF;
        const long NAAcceptLogMask = 0x3FFFFFFF;
        /// <summary>
        /// SetLastWin cuts LastWinFrom to this many characters. Its marshalled buffer is one
        /// character larger, leaving room for the terminating null.
        /// </summary>
        const int MaxAppIdLength = 100;
        /// <summary>
        /// Fixed length of the three cash-store arrays, and also the SizeConst used when they are
        /// marshalled, so the layout reserves exactly this many elements for each.
        /// </summary>
        const int MaxCashStores = 6;

        /// <summary>
        /// XORed into the checksum on save and on every load path. Changing it makes every existing
        /// file fail its checksum.
        /// </summary>
        long _Key = 3471277;
        /// <summary>
        /// Lock taken by Save, Delete, ClearSinceReboot and most mutators, so a save does not
        /// capture an update that has reached only some of the five terms.
        /// </summary>
        object _Padlock = new object();
        /// <summary>
        /// Set by the counter and last-value setters. Cleared by Save just before writing and by
        /// LoadFrom when it starts.
        /// </summary>
        bool dirty;
        /// <summary>
        /// Set by Init just before it calls Load. Load, Save and Delete check it first.
        /// </summary>
        bool Initialised;
        /// <summary>
        /// True once Load has either read a valid file or found no files and started fresh. Stays
        /// false when files existed but every one failed.
        /// </summary>
        bool Loaded;
        /// <summary>
        /// Directory holding the slot files. Init, Load, Save and Delete all build their paths from
        /// it.
        /// </summary>
        string BBFolder;
        /// <summary>
        /// Slot number of the file Save writes next, normally 0 to BBMaxFileNo - 1. Init and Load
        /// position it from the files on disk.
        /// </summary>
        int BBFileNo;
        /// <summary>
        /// Size of the file ring: slots are named 0.bb to 4.bb, and the slot number wraps from 4
        /// back to 0.
        /// </summary>
        const int BBMaxFileNo = 5;

        /// <summary>
        /// All three events are raised with a null sender. BlackboxError carries only a message;
        /// BlackboxException also carries the caught exception.
        /// </summary>
        public event BlackboxErrorHandler BlackboxError;
        public event BlackboxExceptionHandler BlackboxException;
        /// <summary>
        /// Raised at the end of every Save, whether or not the write succeeded.
        /// </summary>
        public event EventHandler MetersChanged;

        /// <summary>
        /// Current (version 2) layout of the whole meter record. Save marshals it to bytes as it
        /// stands, and its marshalled size is the expected file body length. Adding, removing or
        /// reordering fields therefore changes that length, and files written before the change
        /// would fail the length check in LoadFrom.
        /// </summary>
        struct BBBlob
        {
            /// <summary>
            /// Save time in local DateTime ticks, and one of the two inputs to Checksum.
            /// </summary>
            public long Ticks;
            /// <summary>
            /// Computed as (Ticks + Ever.CashIn) ^ _Key, because + binds tighter than ^ in C#. For
            /// example, Ticks 100 and CashIn 5 give 105 XOR _Key. Only these two fields feed it.
            /// </summary>
            public long Checksum;

            public DateTime StartUTC;
            public DateTime EndUTC;

            /// <summary>
            /// Every Add method updates all five terms together. Only NewMeters resets Ever.
            /// ClearLong and ClearShort reset Long and Short. SinceReboot is cleared on every
            /// LoadFrom. CashInOdd and SpentOdd take whole tens out of Snap.
            /// </summary>
            public TermBlob Ever;
            public TermBlob Long;
            public TermBlob Short;
            public TermBlob Snap;
            public TermBlob SinceReboot;

            /// <summary>
            /// Counts of term resets: ClearShort, ClearLong and ClearSinceReboot increment
            /// ShortCount, LongCount and SinceRebootNo.
            /// </summary>
            public long EverCount;
            public long LongCount;
            public long ShortCount;
            public long SnapCount;
            public long SinceRebootNo;

            public int MeterUID;
            public int OddPence;

            /// <summary>
            /// The cash-store arrays hold per-store item counts, values and limits, indexed 0 to
            /// MaxCashStores - 1. Being reference arrays, they must be allocated by NewMeters or
            /// LoadBlobFromV1 before the Add, Sub, Get and Set methods index them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCashStores, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCashStores, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreValue;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCashStores, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreLimit;

            /// <summary>
            /// Each Last... pair stores the most recent amount and the UTC time it was set. The
            /// public getters cast the amount to int.
            /// </summary>
            public long LastCredit;
            public DateTime LastCreditUTC;

            public long LastWin;
            public DateTime LastWinUTC;
            /// <summary>
            /// Fixed 101-character marshalled buffer. SetLastWin limits the text to MaxAppIdLength
            /// so it fits together with its terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxAppIdLength + 1)]
            public string LastWinFrom;

            public long LastBank;
            public DateTime LastBankUTC;

            public long LastIOU;
            public DateTime LastIOUUTC;

            public long LastNote;
            public DateTime LastNoteUTC;

            public long LastChange;
            public DateTime LastChangeUTC;

            public long LastCollect;
            public DateTime LastCollectUTC;

            public long LastPaid;
            public DateTime LastPaidUTC;

            public DateTime LastLogInUTC;

            /// <summary>
            /// Holds whatever SetWarmBoots last stored; nothing in this class increments it.
            /// </summary>
            public int WarmBoots;
            public int NoteAcceptReflex;

            /// <summary>
            /// Shift registers of recent outcomes, with the newest in bit 0. The matching Count
            /// field says how many bits are valid, up to 30.
            /// </summary>
            public long CAAcceptLog;
            public short CAAcceptLogCount;
            public long NAAcceptLog;
            public short NAAcceptLogCount;

            /// <summary>
            /// Present only in the version 2 layout. No converter fills these fields and no method
            /// in this class writes them.
            /// </summary>
            public int LastEMoneyIn;
            public int LastEMoneyOut;
        };

        /// <summary>
        /// The single in-memory record that every method reads or updates. Load, LoadFrom and
        /// Delete replace it wholesale.
        /// </summary>
        BBBlob Meters;
        /// <summary>
        /// True while the most recent Save failed to serialize; the next successful serialize
        /// clears it.
        /// </summary>
        bool raisedSerializeFailure;

        /// <summary>
        /// Current per-term counter block, packed with no padding. Reserved1 to Reserved6 are read
        /// by nothing here; only LoadTermFromV1 assigns them, setting them to zero.
        /// </summary>
        [Serializable()]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TermBlob
        {
            public DateTime StartUTC;
            public DateTime EndUTC;

            public long CashIn;
            public long CashOut;
            public long TicketIn;
            public long TicketOut;
            public long Change;
            public long NoteIn;
            public long Refill;
            public long Spent;
            public long Won;
            public long Plays;

            public long NoteOut;

            public long CreditKeyedOff;
            public long CreditKeyedOn;
            public long BankKeyedOff;
            public long BankKeyedOn;

            public long HandPay;

            public long HbsTxed;
            public long HbsRxed;

            public long CashlessIn;
            public long CashlessOut;
            public long CashlessSpent;

            public long Reserved1;
            public long Reserved2;
            public long Reserved3;
            public long Reserved4;
            public long Reserved5;
            public long Reserved6;
        }

        //  Version 0
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [Serializable()]
        struct BBV0Blob
        {
            /// <summary>
            /// Version 0 record: the save ticks, three term blocks in the older form, and the
            /// checksum at the end rather than second. LoadFrom copies only the three term blocks
            /// from it.
            /// </summary>
            public long Ticks;
            public TermV1Blob Ever;
            public TermV1Blob Long;
            public TermV1Blob Short;
            public long Checksum;
        };

        /// <summary>
        /// Older term block used by versions 0 and 1. It lacks BankKeyedOn, the cashless counters
        /// and the reserved fields, and orders HandPay and the keyed fields differently from
        /// TermBlob.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [Serializable()]
        struct TermV1Blob
        {
            public DateTime StartUTC;
            public DateTime EndUTC;

            public long CashIn;
            public long CashOut;
            public long TicketIn;
            public long TicketOut;
            public long Change;
            public long NoteIn;
            public long Refill;
            public long Spent;
            public long Won;
            public long Plays;

            public long NoteOut;

            public long CreditKeyedOff;
            public long CreditKeyedOn;
            public long BankKeyedOff;
            public long HandPay;

            public long HbsTxed;
            public long HbsRxed;
        }

        //  Version 1
        struct BBV1Blob
        {
            /// <summary>
            /// Version 1 record: the same header fields and order as BBBlob, but with older term
            /// blocks and without LastEMoneyIn and LastEMoneyOut. Its marshalled size therefore
            /// differs, and LoadFrom picks this layout only from the leading version number.
            /// </summary>
            public long Ticks;
            public long Checksum;

            public DateTime StartUTC;
            public DateTime EndUTC;

            public TermV1Blob Ever;
            public TermV1Blob Long;
            public TermV1Blob Short;
            public TermV1Blob Snap;
            public TermV1Blob SinceReboot;

            public long EverCount;
            public long LongCount;
            public long ShortCount;
            public long SnapCount;
            public long SinceRebootNo;

            public int MeterUID;
            public int OddPence;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCashStores, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCashStores, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreValue;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCashStores, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreLimit;

            public long LastCredit;
            public DateTime LastCreditUTC;

            public long LastWin;
            public DateTime LastWinUTC;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxAppIdLength + 1)]
            public string LastWinFrom;

            public long LastBank;
            public DateTime LastBankUTC;

            public long LastIOU;
            public DateTime LastIOUUTC;

            public long LastNote;
            public DateTime LastNoteUTC;

            public long LastChange;
            public DateTime LastChangeUTC;

            public long LastCollect;
            public DateTime LastCollectUTC;

            public long LastPaid;
            public DateTime LastPaidUTC;

            public DateTime LastLogInUTC;

            public int WarmBoots;
            public int NoteAcceptReflex;

            public long CAAcceptLog;
            public short CAAcceptLogCount;
            public long NAAcceptLog;
            public short NAAcceptLogCount;
        };

        /// <summary>
        /// Only captures Core.Instance. No file work happens here; Init must still be called before
        /// any load or save.
        /// </summary>
        public Blackbox()
        {
            core = Core.Instance;
        }

        /// <summary>
        /// Each Raise helper checks for subscribers first and passes null as the sender, so raising
        /// an event with no handlers does nothing.
        /// </summary>
        void RaiseMetersChanged()
        {
            if (MetersChanged != null)
                MetersChanged(null, EventArgs.Empty);
        }

        void RaiseBlackboxError(string description)
        {
            if (BlackboxError != null)
                BlackboxError(null, description);
        }

        void RaiseBlackboxException(string description, Exception ex)
        {
            if (BlackboxException != null)
                BlackboxException(null, description, ex);
        }

        /// <summary>
        /// Removes every .bb file in the folder (any .bad copies remain), restarts the ring at slot
        /// 0 and replaces the in-memory meters with fresh ones. Nothing is written until the next
        /// Save. Any exception from the file system or the reset is caught and not reported.
        /// </summary>
        public void Delete()
        {
            // This check only raises BlackboxError; execution continues into the lock either way.
            if (!Initialised)
                RaiseBlackboxError("BlackBox.Delete: Attempt to delete BB before initialised");

            lock (_Padlock)
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(BBFolder);
                    foreach (var fi in dirInfo.GetFiles("*.bb"))
                        fi.Delete();

                    BBFileNo = 0;

                    // Zeroing the struct first clears the fields NewMeters leaves alone, such as
                    // the counts, the Last... values and the accept logs.
                    Meters = new BBBlob();
                    NewMeters();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Stamps and checksums the in-memory meters, marshals them, checks the byte count against
        /// SizeOfMeters, then writes the version and bytes to the current slot, overwriting that
        /// file. The slot advances only after a complete write, so after a failed write the next
        /// Save uses the same slot. Failures are reported through BlackboxException rather than
        /// thrown.
        /// </summary>
        public void Save()
        {
            if (!Initialised)
                RaiseBlackboxError("BlackBox.Save: Attempt to save BB before initialised");

            // This check is also only reported. A save before a successful Load still writes
            // whatever meters are in memory.
            if (!Loaded)
                RaiseBlackboxError("BlackBox.Save: Attempt to save BB before loaded");

            lock (_Padlock)
            {
                this.Meters.Ticks = DateTime.Now.Ticks;
                // LoadFrom recomputes exactly this expression on every version path, so the two
                // must always change together.
                this.Meters.Checksum = this.Meters.Ticks + this.Meters.Ever.CashIn ^ _Key;

                int version = CurrentVersion;
                byte[] bytes = null;
                try
                {
                    bytes = Serialization.RawSerialize(Meters);
                    if (bytes == null)
                        throw new Exception("RawSerialize() returned null");

                    // A body of the wrong size would be rejected by the length check in LoadFrom,
                    // so it is caught here before anything is written.
                    if (bytes.Length != SizeOfMeters)
                        throw new Exception(String.Format("RawSerialize() returned invalid length {0}, expecting {1}", bytes.Length, SizeOfMeters));

                    raisedSerializeFailure = false;
                }
                catch (Exception ex)
                {
                    bytes = null;
                    RaiseBlackboxException("Failed to serialize blackbox", ex);
                    raisedSerializeFailure = true;
                }

                // When serialization failed, nothing is written, the slot does not move and Dirty
                // keeps its previous value.
                if (bytes != null)
                {
                    string fileName = Path.Combine(this.BBFolder, this.BBFileNo.ToString() + ".bb");
                    try
                    {
                        // FileMode.Create truncates any existing file in this slot, which in
                        // steady use is the slot after the one last written.
                        using (var bw = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                        {
                            try
                            {
                                this.Dirty = false;
                                // File format: a 4-byte little-endian Int32 version followed by
                                // exactly SizeOfMeters bytes. LoadFrom checks the length as file
                                // length minus 4.
                                bw.Write(version);
                                bw.Write(bytes);
                                bw.Flush();
                                bw.Close();

                                // Advance the ring only after a successful write; for example, a
                                // write to 4.bb leaves BBFileNo at 0.
                                if (++this.BBFileNo >= BBMaxFileNo)
                                    this.BBFileNo = 0;
                            }
                            catch (Exception ex)
                            {
                                RaiseBlackboxException(String.Format("Failed to save blackbox {0}", fileName), ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RaiseBlackboxException(String.Format("Failed to open blackbox {0} for writing", fileName), ex);
                    }

                    bytes = null;
                }
            }

            RaiseMetersChanged();
        }

        /// <summary>
        /// Wrapper over dirty. The cash-store count and value setters assign the field directly
        /// instead.
        /// </summary>
        bool Dirty
        {
            get
            {
                return dirty;
            }

            set
            {
                dirty = value;
            }
        }

        /// <summary>
        /// Must be called once before Load or Save. It records the folder, computes the marshalled
        /// record size, finds the most recently written *.bb file, uses its name as the starting
        /// slot and loads from there. The folder must exist: GetFiles on a missing directory
        /// throws, and nothing here catches that exception.
        /// </summary>
        public void Init(string bbFolder)
        {
            BBFolder = bbFolder;
            // Marshal.SizeOf on the struct gives its unmanaged size, including the fixed arrays
            // and the string buffer. Save and LoadFrom use it as the expected record length.
            this.SizeOfMeters = Marshal.SizeOf(this.Meters);

            this.BBFileNo = 0;

            DirectoryInfo dirInfo = new DirectoryInfo(bbFolder);

            FileInfo[] fileList = dirInfo.GetFiles("*.bb");
            FileInfo fileInfo = null;

            // Keeps the file with the latest LastWriteTime; when times are equal, the one
            // enumerated first stays.
            foreach (var fi in fileList)
            {
                if (fileInfo == null)
                {
                    fileInfo = fi;
                    continue;
                }

                if (fi.LastWriteTime > fileInfo.LastWriteTime)
                    fileInfo = fi;
            }

            // An empty folder leaves BBFileNo at 0, and Load then finds no files.
            if (fileInfo != null)
            {
                // File names are the slot numbers, so 3.bb gives slot 3. A name that is not a
                // number is reported and slot 0 is used.
                if (!int.TryParse(Path.GetFileNameWithoutExtension(fileInfo.Name), out this.BBFileNo))
                {
                    RaiseBlackboxError(String.Format("Blackbox.Init - Error parsing filename: {0}", fileInfo.Name));
                    this.BBFileNo = 0;
                }
            }

            this.Initialised = true;
            Load();
            // After loading, keeps only the remainder of Snap.Spent below 10, the same remainder
            // SpentOdd leaves; for example, 137 becomes 7.
            Meters.Snap.Spent %= 10;
        }

        /// <summary>
        /// Tries up to BBMaxFileNo slots, starting at BBFileNo and moving backwards with
        /// wrap-around, and stops at the first file LoadFrom accepts. It then sets BBFileNo to the
        /// slot after that file, so the next Save does not overwrite the copy just loaded. For
        /// example, if the newest file 2.bb is corrupt, 2 fails, 1.bb loads, and BBFileNo becomes
        /// 2, so the next Save overwrites the bad file.
        /// </summary>
        public void Load()
        {
            if (!Initialised)
            {
                RaiseBlackboxError("BlackBox.Load: Attempt to load BB before initialised");
                return;
            }

            // Counts the files that exist, to tell an empty folder apart from one whose files all
            // failed.
            short fileCount = 0;
            bool loadedGood = false;

            for (int i = 0; i < BBMaxFileNo; i++)
            {
                string fileName = Path.Combine(this.BBFolder, this.BBFileNo.ToString() + ".bb");

                if (File.Exists(fileName))
                {
                    fileCount++;

                    if (LoadFrom(fileName))
                    {
                        // Point past the loaded slot; for example, loading 4.bb leaves BBFileNo at
                        // 0.
                        if (++this.BBFileNo >= BBMaxFileNo)
                            this.BBFileNo = 0;

                        loadedGood = true;
                        break;
                    }
                    else
                    {
                        RaiseBlackboxError(String.Format("Blackbox.Load({0}) failed", fileName));

                        // Step back to the previous slot, wrapping from 0 to 4. Missing slots take
                        // the same step.
                        if (--this.BBFileNo < 0)
                            this.BBFileNo = BBMaxFileNo - 1;
                    }
                }
                else if (--this.BBFileNo < 0)
                    this.BBFileNo = BBMaxFileNo - 1;
            }

            // No files at all: start fresh meters in slot 0 and treat that as a successful load.
            if (fileCount == 0)
            {
                this.BBFileNo = 0;

                Meters = new BBBlob();
                NewMeters();

                Loaded = true;

                return;
            }

            // Files existed but none loaded. Loaded stays false, and Meters holds the fresh meters
            // set by the last failed LoadFrom. After five backward steps, BBFileNo is back where
            // it started.
            if (!loadedGood)
            {
                RaiseBlackboxError("Failed to load from all BB sources");
                return;
            }

            Loaded = true;
        }

        /// <summary>
        /// Replaces the in-memory meters with the record in fileName. Returns true only when the
        /// file exists, has the exact length for its version and passes the checksum. Any failure
        /// is reported through BlackboxException, leaves fresh meters in place and returns false. A
        /// missing file also gives fresh meters and false but raises nothing. In every case the
        /// SinceReboot term is cleared at the end.
        /// </summary>
        public bool LoadFrom(string fileName)
        {
            bool result = false;

            BinaryReader br = null;
            try
            {
                this.Dirty = false;
                // Starting from a zeroed struct means that fields an older version lacks keep
                // their default values after conversion.
                this.Meters = new BBBlob();

                if (File.Exists(fileName))
                {
                    br = new BinaryReader(new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read));
                    int version = br.ReadInt32();

                    // Older versions are reported but still loaded. Any value other than 0 or 1
                    // falls through to the current-layout parser.
                    if (version != CurrentVersion)
                    {
                        RaiseBlackboxError(String.Format("Old BB Version Found: {0} (expecting {1})", version, CurrentVersion));
                    }

                    if (version == 0)
                    {
                        BBV0Blob BBBlob = new BBV0Blob();
                        // The body must be exactly one V0 record. Otherwise the file is copied
                        // alongside it with .bb replaced by .bad (overwriting any earlier copy),
                        // and loading fails.
                        if (br.BaseStream.Length - 4 != Marshal.SizeOf(BBBlob))
                        {
                            long len = br.BaseStream.Length;
                            br.Close();
                            br = null;

                            // A failure to make the .bad copy is ignored, so the length error is
                            // still thrown.
                            try
                            {
                                string badFile = fileName.Replace(".bb", ".bad");
                                File.Copy(fileName, badFile, true);
                            }
                            catch { }

                            throw new Exception(string.Format("Invalid file length: {0}, expecting {1}", len, Marshal.SizeOf(BBBlob) + 4));
                        }

                        byte[] bytes = new byte[Marshal.SizeOf(BBBlob)];
                        br.Read(bytes, 0, bytes.Length);
                        br.Close();

                        try
                        {
                            // Deserialization errors are rethrown with a plain message; the catch
                            // at the end of LoadFrom reports them.
                            BBBlob = (BBV0Blob)Serialization.RawDeserialize(bytes, 0, typeof(BBV0Blob));
                        }
                        catch (Exception)
                        {
                            throw new Exception("Invalid meters file");
                        }
                        // Same formula as Save, applied to the old record's own fields.
                        long checksum = BBBlob.Ticks + BBBlob.Ever.CashIn ^ _Key;
                        if (BBBlob.Checksum != checksum)
                            throw new Exception("Corrupt meters file");
                        // Only the three term blocks are carried over from version 0. Snap,
                        // SinceReboot, the counts, the cash-store arrays and the Last... values
                        // keep the defaults of the zeroed struct.
                        LoadTermFromV1(ref Meters.Ever, ref BBBlob.Ever);
                        LoadTermFromV1(ref Meters.Long, ref BBBlob.Long);
                        LoadTermFromV1(ref Meters.Short, ref BBBlob.Short);
                    }
                    else if (version == 1)
                    {
                        BBV1Blob BBBlob = new BBV1Blob();
                        int size = Marshal.SizeOf(BBBlob);
                        long size2 = br.BaseStream.Length;
                        // Same length rule for version 1: the file must be 4 bytes plus one
                        // marshalled V1 record.
                        if (size2 - 4 != size)
                        {
                            br.Close();
                            br = null;

                            try
                            {
                                string badFile = fileName.Replace(".bb", ".bad");
                                File.Copy(fileName, badFile, true);
                            }
                            catch { }

                            throw new Exception(string.Format("Invalid file length: {0}, expecting {1}", size2, Marshal.SizeOf(BBBlob) + 4));
                        }

                        byte[] bytes = new byte[Marshal.SizeOf(BBBlob)];
                        br.Read(bytes, 0, bytes.Length);
                        br.Close();

                        try
                        {
                            BBBlob = (BBV1Blob)Serialization.RawDeserialize(bytes, 0, typeof(BBV1Blob));
                        }
                        catch (Exception)
                        {
                            throw new Exception("Invalid meters file");
                        }
                        long checksum = BBBlob.Ticks + BBBlob.Ever.CashIn ^ _Key;
                        if (BBBlob.Checksum != checksum)
                            throw new Exception("Corrupt meters file");
                        // Header fields are copied first, then the three older term blocks are
                        // widened into the current form. Snap and SinceReboot are not copied from
                        // a version 1 file.
                        LoadBlobFromV1(ref Meters, ref BBBlob);
                        LoadTermFromV1(ref Meters.Ever, ref BBBlob.Ever);
                        LoadTermFromV1(ref Meters.Long, ref BBBlob.Long);
                        LoadTermFromV1(ref Meters.Short, ref BBBlob.Short);
                    }
                    else
                    {
                        // Current layout: the body length must equal the SizeOfMeters computed in
                        // Init.
                        byte[] bytes = new byte[SizeOfMeters];
                        if (br.BaseStream.Length - 4 != SizeOfMeters)
                        {
                            long len = br.BaseStream.Length;
                            br.Close();
                            br = null;

                            try
                            {
                                string badFile = fileName.Replace(".bb", ".bad");
                                File.Copy(fileName, badFile, true);
                            }
                            catch { }

                            throw new Exception(string.Format("Invalid file length: {0}, expecting {1}", len, SizeOfMeters + 4));
                        }

                        br.Read(bytes, 0, bytes.Length);
                        br.Close();
                        // br is set to null after closing, so the finally block skips it.
                        br = null;

                        try
                        {
                            // Deserialized straight into Meters, so if the checksum below fails,
                            // the rejected record stays there until the catch replaces it with
                            // fresh meters.
                            Meters = (BBBlob)Serialization.RawDeserialize(bytes, 0, typeof(BBBlob));
                        }
                        catch (Exception)
                        {
                            throw new Exception("Invalid meters file");
                        }

                        long checksum = Meters.Ticks + Meters.Ever.CashIn ^ _Key;
                        if (Meters.Checksum != checksum)
                            throw new Exception("Corrupt meters file");
                    }

                    result = true;
                }
                else
                {
                    this.Meters = new BBBlob();
                    NewMeters();
                }
            }
            catch (Exception ex)
            {
                // Every failure along the way, including the length and checksum errors, ends
                // here. The meters are reset so that no partly read record is kept.
                RaiseBlackboxException("Blackbox Cleared", ex);

                this.Meters = new BBBlob();
                NewMeters();
            }
            finally
            {
                // Closes the reader if an exception left it open.
                if (br != null)
                {
                    br.Close();
                    br = null;
                }
            }

            // Runs after every load attempt, whether it succeeded or not. SinceReboot therefore
            // always starts empty, SinceRebootNo grows by one per call, and Dirty is set again
            // after the reset above.
            ClearSinceReboot();

            return result;
        }

        /// <summary>
        /// Copies the version 1 header into the current record field by field. CashStoreCount is
        /// shared by reference with the V1 record, while CashStoreValue and CashStoreLimit are
        /// copied into newly allocated arrays of MaxCashStores elements. Ticks, Checksum, Snap,
        /// SinceReboot, SnapCount and SinceRebootNo are not copied. The version 2 e-money fields
        /// stay at zero.
        /// </summary>
        void LoadBlobFromV1(ref BBBlob blob, ref BBV1Blob blobV1)
        {
            blob.StartUTC = blobV1.StartUTC;
            blob.EndUTC = blobV1.EndUTC;
            blob.EverCount = blobV1.EverCount;
            blob.LongCount = blobV1.LongCount;
            blob.ShortCount = blobV1.ShortCount;
            blob.MeterUID = blobV1.MeterUID;
            blob.OddPence = blobV1.OddPence;
            blob.CashStoreCount = blobV1.CashStoreCount;
            blob.CashStoreValue = new long[MaxCashStores];
            blob.CashStoreLimit = new long[MaxCashStores];
            for (int i = 0; i < MaxCashStores; i++)
                blob.CashStoreValue[i] = blobV1.CashStoreValue[i];
            for (int i = 0; i < MaxCashStores; i++)
            blob.CashStoreLimit[i] = blobV1.CashStoreLimit[i];
            blob.LastCredit = blobV1.LastCredit;
            blob.LastCreditUTC = blobV1.LastCreditUTC;
            blob.LastWin = blobV1.LastWin;
            blob.LastWinUTC = blobV1.LastWinUTC;
            blob.LastWinFrom = blobV1.LastWinFrom;
            blob.LastBank = blobV1.LastBank;
            blob.LastBankUTC = blobV1.LastBankUTC;
            blob.LastIOU= blobV1.LastIOU;
            blob.LastIOUUTC = blobV1.LastIOUUTC;
            blob.LastNote =blobV1.LastNote;
            blob.LastNoteUTC = blobV1.LastNoteUTC;
            blob.LastChange = blobV1.LastChange;
            blob.LastChangeUTC = blobV1.LastChangeUTC;
            blob.LastCollect = blobV1.LastCollect;
            blob.LastCollectUTC = blobV1.LastCollectUTC;
            blob.LastPaid = blobV1.LastPaid;
            blob.LastPaidUTC = blobV1.LastPaidUTC;
            blob.LastLogInUTC = blobV1.LastLogInUTC;
            blob.WarmBoots = blobV1.WarmBoots;
            blob.NoteAcceptReflex = blobV1.NoteAcceptReflex;
            blob.CAAcceptLog = blobV1.CAAcceptLog;
            blob.CAAcceptLogCount = blobV1.CAAcceptLogCount;
            blob.NAAcceptLog = blobV1.NAAcceptLog;
            blob.NAAcceptLogCount = blobV1.NAAcceptLogCount;
        }

        /// <summary>
        /// Widens an older term block. Each counter it has is copied by name, because the two
        /// layouts order HandPay and the keyed fields differently. The counters the old block lacks
        /// (BankKeyedOn, the cashless totals and Reserved1 to Reserved6) are set to zero.
        /// </summary>
        void LoadTermFromV1(ref TermBlob termBlob, ref TermV1Blob termV1Blob)
        {
            termBlob.StartUTC = termV1Blob.StartUTC;
            termBlob.EndUTC = termV1Blob.EndUTC;
            termBlob.CashIn = termV1Blob.CashIn;
            termBlob.CashOut = termV1Blob.CashOut;
            termBlob.TicketIn = termV1Blob.TicketIn;
            termBlob.TicketOut = termV1Blob.TicketOut;
            termBlob.Change = termV1Blob.Change;
            termBlob.NoteIn = termV1Blob.NoteIn;
            termBlob.Refill = termV1Blob.Refill;
            termBlob.Spent = termV1Blob.Spent;
            termBlob.Won = termV1Blob.Won;
            termBlob.Plays = termV1Blob.Plays;
            termBlob.NoteOut = termV1Blob.NoteOut;
            termBlob.CreditKeyedOn = termV1Blob.CreditKeyedOn;
            termBlob.CreditKeyedOff = termV1Blob.CreditKeyedOff;
            termBlob.BankKeyedOff = termV1Blob.BankKeyedOff;
            termBlob.HandPay = termV1Blob.HandPay;
            termBlob.HbsTxed = termV1Blob.HbsTxed;
            termBlob.HbsRxed = termV1Blob.HbsRxed;
            termBlob.BankKeyedOn = 0;
            termBlob.CashlessIn = 0;
            termBlob.CashlessOut = 0;
            termBlob.CashlessSpent = 0;
            termBlob.Reserved1 = 0;
            termBlob.Reserved2 = 0;
            termBlob.Reserved3 = 0;
            termBlob.Reserved4 = 0;
            termBlob.Reserved5 = 0;
            termBlob.Reserved6 = 0;

        }

        /// <summary>
        /// Starts a fresh record in place: stamps StartUTC, zeroes OddPence, allocates the three
        /// cash-store arrays, and clears every term with the current time as its start. It leaves
        /// the counts, the Last... values and the accept logs as they are. Each caller zeroes the
        /// struct first for a full reset.
        /// </summary>
        void NewMeters()
        {
            this.Meters.StartUTC = DateTime.UtcNow;
            this.Meters.OddPence = 0;

            this.Meters.CashStoreCount = new long[MaxCashStores];
            this.Meters.CashStoreValue = new long[MaxCashStores];
            this.Meters.CashStoreLimit = new long[MaxCashStores];

            ClearTermBlob(ref this.Meters.Ever);
            ClearTermBlob(ref this.Meters.Long);
            ClearTermBlob(ref this.Meters.Short);
            ClearTermBlob(ref this.Meters.Long);
            ClearTermBlob(ref this.Meters.Snap);
            ClearTermBlob(ref this.Meters.SinceReboot);
        }

        /// <summary>
        /// Like every Add method here, adds the same amount to all five terms inside the lock and
        /// marks the record dirty. The int amount is added to long counters, and a negative amount
        /// lowers all five totals.
        /// </summary>
        public void CashInAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.CashIn += amount;
                this.Meters.Long.CashIn += amount;
                this.Meters.Short.CashIn += amount;
                this.Meters.Snap.CashIn += amount;
                this.Meters.SinceReboot.CashIn += amount;
                this.Dirty = true;
            }
        }

        public void CashOutAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.CashOut += amount;
                this.Meters.Long.CashOut += amount;
                this.Meters.Short.CashOut += amount;
                this.Meters.Snap.CashOut += amount;
                this.Meters.SinceReboot.CashOut += amount;
                this.Dirty = true;
            }
        }

        public void TicketInAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.TicketIn += amount;
                this.Meters.Long.TicketIn += amount;
                this.Meters.Short.TicketIn += amount;
                this.Meters.Snap.TicketIn += amount;
                this.Meters.SinceReboot.TicketIn += amount;
                this.Dirty = true;
            }
        }

        public void TicketOutAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.TicketOut += amount;
                this.Meters.Long.TicketOut += amount;
                this.Meters.Short.TicketOut += amount;
                this.Meters.Snap.TicketOut += amount;
                this.Meters.SinceReboot.TicketOut += amount;
                this.Dirty = true;
            }
        }

        public void RefillAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.Refill += amount;
                this.Meters.Long.Refill += amount;
                this.Meters.Short.Refill += amount;
                this.Meters.Snap.Refill += amount;
                this.Meters.SinceReboot.Refill += amount;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Snap.Spent also feeds SpentOdd, which takes whole tens back out of it.
        /// </summary>
        public void SpentAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.Spent += amount;
                this.Meters.Long.Spent += amount;
                this.Meters.Short.Spent += amount;
                this.Meters.Snap.Spent += amount;
                this.Meters.SinceReboot.Spent += amount;
                this.Dirty = true;
            }
        }

        public void WonAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.Won += amount;
                this.Meters.Long.Won += amount;
                this.Meters.Short.Won += amount;
                this.Meters.Snap.Won += amount;
                this.Meters.SinceReboot.Won += amount;
                this.Dirty = true;
            }
        }

        public void ChangeAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.Change += amount;
                this.Meters.Long.Change += amount;
                this.Meters.Short.Change += amount;
                this.Meters.Snap.Change += amount;
                this.Meters.SinceReboot.Change += amount;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Counts plays rather than money, but follows the same five-term pattern.
        /// </summary>
        public void PlaysAdd(int plays)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.Plays += plays;
                this.Meters.Long.Plays += plays;
                this.Meters.Short.Plays += plays;
                this.Meters.Snap.Plays += plays;
                this.Meters.SinceReboot.Plays += plays;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Each of these read-only properties returns one counter from one term directly. For Snap
        /// and SinceReboot, only the Hbs counters have properties further down; GetTerm gives
        /// access to the rest of SinceReboot.
        /// </summary>
        public long CashInEver
        {
            get
            {
                return Meters.Ever.CashIn;
            }
        }

        public long CashInLong
        {
            get
            {
                return Meters.Long.CashIn;
            }
        }

        public long CashInShort
        {
            get
            {
                return Meters.Short.CashIn;
            }
        }

        public long CashOutEver
        {
            get
            {
                return Meters.Ever.CashOut;
            }
        }

        public long CashOutLong
        {
            get
            {
                return Meters.Long.CashOut;
            }
        }

        public long CashOutShort
        {
            get
            {
                return Meters.Short.CashOut;
            }
        }

        public long TicketInEver
        {
            get
            {
                return Meters.Ever.TicketIn;
            }
        }

        public long TicketInLong
        {
            get
            {
                return Meters.Long.TicketIn;
            }
        }

        public long TicketInShort
        {
            get
            {
                return Meters.Short.TicketIn;
            }
        }

        public long TicketOutEver
        {
            get
            {
                return Meters.Ever.TicketOut;
            }
        }

        public long TicketOutLong
        {
            get
            {
                return Meters.Long.TicketOut;
            }
        }

        public long TicketOutShort
        {
            get
            {
                return Meters.Short.TicketOut;
            }
        }

        public long RefillEver
        {
            get
            {
                return Meters.Ever.Refill;
            }
        }

        public long RefillLong
        {
            get
            {
                return Meters.Long.Refill;
            }
        }

        public long RefillShort
        {
            get
            {
                return Meters.Short.Refill;
            }
        }

        public long SpentEver
        {
            get
            {
                return Meters.Ever.Spent;
            }
        }

        public long SpentLong
        {
            get
            {
                return Meters.Long.Spent;
            }
        }

        public long SpentShort
        {
            get
            {
                return Meters.Short.Spent;
            }
        }

        public long WonEver
        {
            get
            {
                return Meters.Ever.Won;
            }
        }

        public long WonLong
        {
            get
            {
                return Meters.Long.Won;
            }
        }

        public long WonShort
        {
            get
            {
                return Meters.Short.Won;
            }
        }

        public long NoteInEver
        {
            get
            {
                return Meters.Ever.NoteIn;
            }
        }

        public long NoteInLong
        {
            get
            {
                return Meters.Long.NoteIn;
            }
        }

        public long NoteInShort
        {
            get
            {
                return Meters.Short.NoteIn;
            }
        }

        public long ChangeEver
        {
            get
            {
                return Meters.Ever.Change;
            }
        }

        public long ChangeLong
        {
            get
            {
                return Meters.Long.Change;
            }
        }

        public long ChangeShort
        {
            get
            {
                return Meters.Short.Change;
            }
        }

        /// <summary>
        /// Resets one term: StartUTC becomes now, EndUTC becomes DateTime.MinValue, and the
        /// counters listed are zeroed. BankKeyedOn and Reserved1 to Reserved6 are not assigned
        /// here.
        /// </summary>
        void ClearTermBlob(ref TermBlob blob)
        {
            blob.StartUTC = DateTime.UtcNow;
            blob.EndUTC = DateTime.MinValue;
            blob.CashIn = 0;
            blob.CashOut = 0;
            blob.TicketIn = 0;
            blob.TicketOut = 0;
            blob.Refill = 0;
            blob.Spent = 0;
            blob.Won = 0;
            blob.Plays = 0;
            blob.NoteIn = 0;
            blob.NoteOut = 0;
            blob.Change = 0;
            blob.CreditKeyedOff = 0;
            blob.CreditKeyedOn = 0;
            blob.BankKeyedOff = 0;
            blob.HandPay = 0;
            blob.HbsTxed = 0;
            blob.HbsRxed = 0;
            blob.CashlessIn = 0;
            blob.CashlessOut = 0;
            blob.CashlessSpent = 0;
        }

        /// <summary>
        /// Called at the end of every LoadFrom, so the SinceReboot term covers only activity since
        /// the last load and SinceRebootNo numbers those loads.
        /// </summary>
        void ClearSinceReboot()
        {
            lock (_Padlock)
            {
                ClearTermBlob(ref this.Meters.SinceReboot);
                this.Meters.SinceReboot.StartUTC = DateTime.UtcNow;
                this.Meters.SinceRebootNo++;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Starts a new Short period: zeroes the Short term, restamps its start and increments
        /// ShortCount, which GetShortCount returns. The other four terms are untouched.
        /// </summary>
        public void ClearShort()
        {
            lock (_Padlock)
            {
                ClearTermBlob(ref this.Meters.Short);
                this.Meters.Short.StartUTC = DateTime.UtcNow;
                this.Meters.ShortCount++;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Same as ClearShort for the Long term. StartUTCSinceInstall reads Long.StartUTC, so its
        /// value moves forward each time this runs.
        /// </summary>
        public void ClearLong()
        {
            lock (_Padlock)
            {
                ClearTermBlob(ref this.Meters.Long);
                this.Meters.Long.StartUTC = DateTime.UtcNow;
                this.Meters.LongCount++;
                this.Dirty = true;
            }
        }

        public DateTime StartUTCSinceReboot()
        {
            return this.Meters.SinceReboot.StartUTC;
        }

        public long SinceRebootNo()
        {
            return this.Meters.SinceRebootNo;
        }

        /// <summary>
        /// Returns the Long term's start, which ClearLong resets, not the record-level StartUTC.
        /// </summary>
        public DateTime StartUTCSinceInstall()
        {
            return this.Meters.Long.StartUTC;
        }

        /// <summary>
        /// Backed by the LastLogInUTC field. Setting it marks the record dirty but does not save.
        /// </summary>
        public DateTime LastHeartbeatUTC
        {
            get
            {
                return this.Meters.LastLogInUTC;
            }

            set
            {
                lock (_Padlock)
                {
                    this.Meters.LastLogInUTC = value;
                    this.Dirty = true;
                }
            }
        }

        public DateTime GetLastHeartbeatUTC()
        {
            return LastHeartbeatUTC;
        }

        /// <summary>
        /// Of the keyed totals, only CreditKeyedOff and BankKeyedOff have Add methods; nothing in
        /// this class increments CreditKeyedOn or BankKeyedOn.
        /// </summary>
        public void AddCreditKeyedOff(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.CreditKeyedOff += amount;
                this.Meters.Long.CreditKeyedOff += amount;
                this.Meters.Short.CreditKeyedOff += amount;
                this.Meters.Snap.CreditKeyedOff += amount;
                this.Meters.SinceReboot.CreditKeyedOff += amount;
                this.Dirty = true;
            }
        }

        public void AddBankKeyedOff(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.BankKeyedOff += amount;
                this.Meters.Long.BankKeyedOff += amount;
                this.Meters.Short.BankKeyedOff += amount;
                this.Meters.Snap.BankKeyedOff += amount;
                this.Meters.SinceReboot.BankKeyedOff += amount;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Ignores the call when id is outside 0 to MaxCashStores - 1 or when either amount is zero
        /// or negative; for example, id 6 or numItems 0 changes nothing. Otherwise the count and
        /// the value are both raised.
        /// </summary>
        public void AddCashStore(int id, int numItems, int valItems)
        {
            if ((id >= 0) && (id < MaxCashStores) && (numItems > 0) && (valItems > 0))
            {
                lock (_Padlock)
                {
                    this.Meters.CashStoreCount[id] += numItems;
                    this.Meters.CashStoreValue[id] += valItems;
                    this.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Same validation as AddCashStore. Each total is lowered but clamped at zero,
        /// independently of the other; for example, a count of 3 minus 5 gives 0, not -2.
        /// </summary>
        public void SubCashStore(int id, int numItems, int valItems)
        {
            if ((id >= 0) && (id < MaxCashStores) && (numItems > 0) && (valItems > 0))
            {
                lock (_Padlock)
                {
                    if (numItems <= this.Meters.CashStoreCount[id])
                        this.Meters.CashStoreCount[id] -= numItems;
                    else
                        this.Meters.CashStoreCount[id] = 0;

                    if (valItems <= this.Meters.CashStoreValue[id])
                        this.Meters.CashStoreValue[id] -= valItems;
                    else
                        this.Meters.CashStoreValue[id] = 0;

                    this.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Out-of-range ids read as 0 instead of throwing; the same holds for GetCashStoreValue and
        /// GetCashStoreLimit.
        /// </summary>
        public long GetCashStoreCount(int id)
        {
            if ((id >= 0) && (id < MaxCashStores))
                return this.Meters.CashStoreCount[id];
            else
                return 0;
        }

        public long GetCashStoreValue(int id)
        {
            if ((id >= 0) && (id < MaxCashStores))
                return this.Meters.CashStoreValue[id];
            else
                return 0;
        }

        /// <summary>
        /// For a valid id, overwrites the count outright with any value, including a negative one.
        /// An invalid id is ignored.
        /// </summary>
        public void SetCashStoreCount(int id, long val)
        {
            if ((id >= 0) && (id < MaxCashStores))
            {
                this.Meters.CashStoreCount[id] = val;
                dirty = true;
            }
        }

        public void SetCashStoreValue(int id, long val)
        {
            if ((id >= 0) && (id < MaxCashStores))
            {
                this.Meters.CashStoreValue[id] = val;
                dirty = true;
            }
        }

        public long GetCashStoreLimit(int id)
        {
            if ((id >= 0) && (id < MaxCashStores))
                return this.Meters.CashStoreLimit[id];
            else
                return 0;
        }

        /// <summary>
        /// Sets the limit for a valid id; the value is persisted with the rest of the record by the
        /// next Save.
        /// </summary>
        public void SetCashStoreLimit(int id, long val)
        {
            if ((id >= 0) && (id < MaxCashStores))
            {
                this.Meters.CashStoreLimit[id] = val;
            }
        }

        /// <summary>
        /// The getter narrows the stored long to int. The setter also stamps LastCreditUTC with the
        /// current UTC time.
        /// </summary>
        public int LastCredit
        {
            get
            {
                return (int)this.Meters.LastCredit;
            }

            set
            {
                lock (_Padlock)
                {
                    this.Meters.LastCredit = value;
                    this.Meters.LastCreditUTC = DateTime.UtcNow;
                    this.Dirty = true;
                }
            }
        }

        public DateTime LastCreditUTC
        {
            get
            {
                return this.Meters.LastCreditUTC;
            }
        }

        /// <summary>
        /// Read-only. SetLastWin is the only method that writes LastWin.
        /// </summary>
        public int LastWin
        {
            get
            {
                return (int)this.Meters.LastWin;
            }
        }

        /// <summary>
        /// Stores the amount, a source id and the UTC time together under the lock. The id is cut
        /// to its first MaxAppIdLength characters so it fits the marshalled buffer; for example, a
        /// 150-character id keeps 100. A null id is stored as Unknown.
        /// </summary>
        public void SetLastWin(int amount, String appId)
        {
            lock (_Padlock)
            {
                this.Meters.LastWin = amount;

                if (appId != null)
                {
                    this.Meters.LastWinFrom = appId.Substring(0, Math.Min(appId.Length, MaxAppIdLength));
                }
                else
                {
                    this.Meters.LastWinFrom = "Unknown";
                }

                this.Meters.LastWinUTC = DateTime.UtcNow;
                this.Dirty = true;
            }
        }

        public string LastWinFrom
        {
            get
            {
                return this.Meters.LastWinFrom;
            }
        }

        public DateTime LastWinUTC
        {
            get
            {
                return this.Meters.LastWinUTC;
            }
        }

        /// <summary>
        /// SetLastNote, SetLastChange, SetLastCollect, SetLastPaid and SetLastIOU follow one
        /// pattern: each stores the amount and the UTC time together and marks the record dirty.
        /// </summary>
        public void SetLastNote(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.LastNote = amount;
                this.Meters.LastNoteUTC = DateTime.UtcNow;
                this.Dirty = true;
            }
        }

        public int LastNote
        {
            get
            {
                return (int)this.Meters.LastNote;
            }
        }

        public DateTime LastNoteUTC
        {
            get
            {
                return this.Meters.LastNoteUTC;
            }
        }

        public void SetLastChange(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.LastChange = amount;
                this.Meters.LastChangeUTC = DateTime.UtcNow;
                this.Dirty = true;
            }
        }

        public int LastChange
        {
            get
            {
                return (int)this.Meters.LastChange;
            }
        }

        public DateTime LastChangeUTC
        {
            get
            {
                return this.Meters.LastChangeUTC;
            }
        }

        public void SetLastCollect(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.LastCollect = amount;
                this.Meters.LastCollectUTC = DateTime.UtcNow;
                this.Dirty = true;
            }
        }

        public int LastCollect
        {
            get
            {
                return (int)this.Meters.LastCollect;
            }
        }

        public DateTime LastCollectUTC
        {
            get
            {
                return this.Meters.LastCollectUTC;
            }
        }

        public void SetLastPaid(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.LastPaid = amount;
                this.Meters.LastPaidUTC = DateTime.UtcNow;
                this.Dirty = true;
            }
        }

        public int LastPaid
        {
            get
            {
                return (int)this.Meters.LastPaid;
            }
        }

        public DateTime LastPaidUTC
        {
            get
            {
                return this.Meters.LastPaidUTC;
            }
        }

        public void SetLastIOU(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.LastIOU = amount;
                this.Meters.LastIOUUTC = DateTime.UtcNow;
                this.Dirty = true;
            }
        }

        public int LastIOU
        {
            get
            {
                return (int)this.Meters.LastIOU;
            }
        }

        public DateTime LastIOUUTC
        {
            get
            {
                return this.Meters.LastIOUUTC;
            }
        }

        /// <summary>
        /// Plain read and write of MeterUID. The setter does not change the dirty flag.
        /// </summary>
        public int MeterUID
        {
            get
            {
                return this.Meters.MeterUID;
            }
            set
            {
                this.Meters.MeterUID = value;
            }          

        }

        /// <summary>
        /// Pushes one coin outcome into the shift register. Older results move up one bit, the new
        /// one lands in bit 0 (1 for accepted), and the mask drops anything beyond 30 results. The
        /// count stops at CAAcceptLogSize; for example, after 40 updates it stays at 30 and only
        /// the last 30 outcomes remain.
        /// </summary>
        public void UpdateCoinAcceptRate(bool accepted)
        {
            this.Meters.CAAcceptLog <<= 1;
            if (accepted)
                this.Meters.CAAcceptLog |= 0x01;
            this.Meters.CAAcceptLog &= CAAcceptLogMask;

            if (this.Meters.CAAcceptLogCount < CAAcceptLogSize)
                this.Meters.CAAcceptLogCount++;
        }

        /// <summary>
        /// Same shift-register update for notes, using the note log and its mask.
        /// </summary>
        public void UpdateNoteAcceptRate(bool accepted)
        {
            this.Meters.NAAcceptLog <<= 1;
            if (accepted)
                this.Meters.NAAcceptLog |= 0x01;
            this.Meters.NAAcceptLog &= NAAcceptLogMask;

            if (this.Meters.NAAcceptLogCount < NAAcceptLogSize)
                this.Meters.NAAcceptLogCount++;
        }

        /// <summary>
        /// Once 30 outcomes are logged, returns the percentage accepted among them; for example, 27
        /// set bits give 27 * 100 / 30 = 90.0. Before that it returns count minus 30, a negative
        /// number meaning there are not enough samples: 25 logged gives -5, and an empty log gives
        /// -30.
        /// </summary>
        public double CoinAcceptRate
        {
            get
            {
                short n = this.Meters.CAAcceptLogCount;

                if (n < CAAcceptLogSize)
                    return n - CAAcceptLogSize;

                long mask = 1;
                short score = 0;

                // Counts set bits from bit 0 upward. Here n is always 30, so exactly the masked
                // bits are examined.
                for (short i = 0; i < n; i++)
                {
                    if ((this.Meters.CAAcceptLog & mask) != 0)
                        score++;

                    mask <<= 1;
                }

                return (double)score * 100 / n;
            }
        }

        /// <summary>
        /// Same calculation over the note log.
        /// </summary>
        public double NoteAcceptRate
        {
            get
            {
                short n = this.Meters.NAAcceptLogCount;

                if (n < NAAcceptLogSize)
                    return n - NAAcceptLogSize;

                long mask = 1;
                short score = 0;

                for (short i = 0; i < n; i++)
                {
                    if ((this.Meters.NAAcceptLog & mask) != 0)
                        score++;

                    mask <<= 1;
                }

                return (double)score * 100 / n;
            }
        }

        /// <summary>
        /// Same five-term pattern. The SinceSnap and SinceReboot properties below read these two
        /// counters.
        /// </summary>
        public void HbsTxedAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.HbsTxed += amount;
                this.Meters.Long.HbsTxed += amount;
                this.Meters.Short.HbsTxed += amount;
                this.Meters.Snap.HbsTxed += amount;
                this.Meters.SinceReboot.HbsTxed += amount;
                this.Dirty = true;
            }
        }

        public void HbsRxedAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.HbsRxed += amount;
                this.Meters.Long.HbsRxed += amount;
                this.Meters.Short.HbsRxed += amount;
                this.Meters.Snap.HbsRxed += amount;
                this.Meters.SinceReboot.HbsRxed += amount;
                this.Dirty = true;
            }
        }

        public long HbsTxedSinceSnap
        {
            get
            {
                return this.Meters.Snap.HbsTxed;
            }
        }

        public long HbsRxedSinceSnap
        {
            get
            {
                return this.Meters.Snap.HbsRxed;
            }
        }

        public long HbsTxedSinceReboot
        {
            get
            {
                return this.Meters.SinceReboot.HbsTxed;
            }
        }

        public long HbsRxedSinceReboot
        {
            get
            {
                return this.Meters.SinceReboot.HbsRxed;
            }
        }

        public long GetShortCount()
        {
            return this.Meters.ShortCount;
        }

        /// <summary>
        /// Overwrites WarmBoots with the given value and marks the record dirty.
        /// </summary>
        public void SetWarmBoots(int value)
        {
            lock (_Padlock)
            {
                this.Meters.WarmBoots = value;
                this.Dirty = true;
            }
        }

        public int WarmBoots
        {
            get
            {
                return this.Meters.WarmBoots;
            }
        }

        public void HandPayAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.HandPay += amount;
                this.Meters.Long.HandPay += amount;
                this.Meters.Short.HandPay += amount;
                this.Meters.Snap.HandPay += amount;
                this.Meters.SinceReboot.HandPay += amount;

                this.Dirty = true;
            }
        }

        /// <summary>
        /// NoteIn totals are raised only here; SetLastNote separately records the latest single
        /// note.
        /// </summary>
        public void NoteInAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.NoteIn += amount;
                this.Meters.Long.NoteIn += amount;
                this.Meters.Short.NoteIn += amount;
                this.Meters.Snap.NoteIn += amount;
                this.Meters.SinceReboot.NoteIn += amount;
                this.Dirty = true;
            }
        }

        public void NoteOutAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.NoteOut += amount;
                this.Meters.Long.NoteOut += amount;
                this.Meters.Short.NoteOut += amount;
                this.Meters.Snap.NoteOut += amount;
                this.Meters.SinceReboot.NoteOut += amount;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// E-money amounts go into the CashlessIn counter of all five terms. LastEMoneyIn is not
        /// updated here.
        /// </summary>
        public void EMoneyInAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.CashlessIn += amount;
                this.Meters.Long.CashlessIn += amount;
                this.Meters.Short.CashlessIn += amount;
                this.Meters.Snap.CashlessIn += amount;
                this.Meters.SinceReboot.CashlessIn += amount;
                this.Dirty = true;
            }
        }

        public void EMoneyOutAdd(int amount)
        {
            lock (_Padlock)
            {
                this.Meters.Ever.CashlessOut += amount;
                this.Meters.Long.CashlessOut += amount;
                this.Meters.Short.CashlessOut += amount;
                this.Meters.Snap.CashlessOut += amount;
                this.Meters.SinceReboot.CashlessOut += amount;
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Takes whole tens out of Snap.CashIn, returns how many tens were taken and leaves the
        /// remainder. For example, 137 returns 13 and leaves 7, while 9 returns 0 and leaves 9.
        /// Dirty is set even when nothing changed, and the long result is narrowed to int.
        /// </summary>
        public int CashInOdd()
        {
            long amount = 0;

            lock (_Padlock)
            {
                amount = this.Meters.Snap.CashIn / 10;
                if (amount > 0)
                    this.Meters.Snap.CashIn %= 10;

                this.Dirty = true;
            }

            return (int)amount;
        }

        /// <summary>
        /// Same as CashInOdd, for Snap.Spent; for example, 25 returns 2 and leaves 5. Init applies
        /// the same remainder to Snap.Spent after loading.
        /// </summary>
        public int SpentOdd()
        {
            long amount = 0;

            lock (_Padlock)
            {
                amount = this.Meters.Snap.Spent / 10;
                if (amount > 0)
                    this.Meters.Snap.Spent %= 10;

                this.Dirty = true;
            }

            return (int)amount;
        }

        /// <summary>
        /// Returns a copy of the chosen term, because TermBlob is a struct, so callers cannot
        /// change the meters through it. Long and Short map to their own terms; any other value
        /// yields SinceReboot. This method never returns Ever or Snap.
        /// </summary>
        TermBlob GetTerm(Interfaces.Blackbox.Term term)
        {
            switch (term)
            {
                case Interfaces.Blackbox.Term.Long:
                    return Meters.Long;

                case Interfaces.Blackbox.Term.Short:
                    return Meters.Short;

                case Interfaces.Blackbox.Term.SinceReboot:
                default:
                    return Meters.SinceReboot;
            }
        }

        /// <summary>
        /// Each Get... method below reads one field of the term chosen by GetTerm, so they all
        /// share its fallback to SinceReboot.
        /// </summary>
        public DateTime GetWhenStartedUTC(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).StartUTC;
        }

        public long GetCashIn(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).CashIn;
        }

        public long GetCashOut(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).CashOut;
        }

        public long GetTicketIn(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).TicketIn;
        }

        public long GetTicketOut(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).TicketOut;
        }

        public long GetChange(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).Change;
        }

        public long GetNoteIn(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).NoteIn;
        }

        public long GetNoteOut(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).NoteOut;
        }

        public long GetCashlessIn(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).CashlessIn;
        }

        public long GetCashlessOut(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).CashlessOut;
        }

        public long GetRefill(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).Refill;
        }

        public long GetSpent(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).Spent;
        }

        public long GetWon(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).Won;
        }

        public long GetPlays(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).Plays;
        }

        public long GetHandPay(Interfaces.Blackbox.Term term)
        {
            return GetTerm(term).HandPay;
        }

        /// <summary>
        /// Appends two period elements under collectionElement, LONG first and then SHORT. Each
        /// carries as attributes the term's start, the current UTC time as its end, and the term's
        /// refill, cash, vtp (Spent), vtw (Won), note, cashless, plays and hand-pay totals. It only
        /// reads the meters; ClearLong and ClearShort reset the periods. Values go through
        /// string.Format with the current culture, so dates and numbers follow the machine's
        /// regional settings.
        /// </summary>
        public void CreateCollectionReport(Xml.XmlDocument xmlDocument, Xml.XmlNode collectionElement)
        {
            // Taken once, so both periods report the same end time.
            DateTime now = DateTime.UtcNow;

            Xml.XmlElement periodElement = xmlDocument.CreateElement("period");
            collectionElement.AppendChild(periodElement);

            Xml.XmlAttribute attr = xmlDocument.CreateAttribute("type");
            attr.InnerText = "LONG";
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("start");
            attr.InnerText = string.Format("{0}", this.Meters.Long.StartUTC);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("end");
            attr.InnerText = string.Format("{0}", now);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("refill");
            attr.InnerText = string.Format("{0}", this.Meters.Long.Refill);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashIn");
            attr.InnerText = string.Format("{0}", this.Meters.Long.CashIn);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashOut");
            attr.InnerText = string.Format("{0}", this.Meters.Long.CashOut);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("vtp");
            attr.InnerText = string.Format("{0}", this.Meters.Long.Spent);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("vtw");
            attr.InnerText = string.Format("{0}", this.Meters.Long.Won);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("noteIn");
            attr.InnerText = string.Format("{0}", this.Meters.Long.NoteIn);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("noteOut");
            attr.InnerText = string.Format("{0}", this.Meters.Long.NoteOut);
            periodElement.Attributes.Append(attr);


            attr = xmlDocument.CreateAttribute("cashlessIn");
            attr.InnerText = string.Format("{0}", this.Meters.Long.CashlessIn);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashlessOut");
            attr.InnerText = string.Format("{0}", this.Meters.Long.CashlessOut);
            periodElement.Attributes.Append(attr);



            attr = xmlDocument.CreateAttribute("plays");
            attr.InnerText = string.Format("{0}", this.Meters.Long.Plays);
            periodElement.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("handPay");
            attr.InnerText = string.Format("{0}", this.Meters.Long.HandPay);
            periodElement.Attributes.Append(attr);

            // The SHORT element repeats the LONG attributes in the same order, read from the Short
            // term.
            Xml.XmlElement periodElement2 = xmlDocument.CreateElement("period");
            collectionElement.AppendChild(periodElement2);

            attr = xmlDocument.CreateAttribute("type");
            attr.InnerText = "SHORT";
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("start");
            attr.InnerText = string.Format("{0}", this.Meters.Short.StartUTC);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("end");
            attr.InnerText = string.Format("{0}", now);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("refill");
            attr.InnerText = string.Format("{0}", this.Meters.Short.Refill);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashIn");
            attr.InnerText = string.Format("{0}", this.Meters.Short.CashIn);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashOut");
            attr.InnerText = string.Format("{0}", this.Meters.Short.CashOut);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("vtp");
            attr.InnerText = string.Format("{0}", this.Meters.Short.Spent);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("vtw");
            attr.InnerText = string.Format("{0}", this.Meters.Short.Won);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("noteIn");
            attr.InnerText = string.Format("{0}", this.Meters.Short.NoteIn);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("noteOut");
            attr.InnerText = string.Format("{0}", this.Meters.Short.NoteOut);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashlessIn");
            attr.InnerText = string.Format("{0}", this.Meters.Short.CashlessIn);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("cashlessOut");
            attr.InnerText = string.Format("{0}", this.Meters.Short.CashlessOut);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("plays");
            attr.InnerText = string.Format("{0}", this.Meters.Short.Plays);
            periodElement2.Attributes.Append(attr);

            attr = xmlDocument.CreateAttribute("handPay");
            attr.InnerText = string.Format("{0}", this.Meters.Short.HandPay);
            periodElement2.Attributes.Append(attr);
        }
    }
}
