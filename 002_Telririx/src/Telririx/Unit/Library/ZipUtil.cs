using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Unpacks password-protected update archives. The progress of the current unpacking is
    /// kept in the static UnZip* properties and announced through UnZipProgress, so only one
    /// unpacking should run at a time.
    /// </summary>
    public static class ZipUtil
    {
        private const int BufferSize = 64 * 1024;

        /// <summary>
        /// Raised as each block of a file is written.
        /// </summary>
        public static event EventHandler UnZipProgress;

        /// <summary>
        /// The files still to unpack, the current one included.
        /// </summary>
        public static int UnZipCount { get; private set; }

        /// <summary>
        /// The archive name of the file being unpacked.
        /// </summary>
        public static string UnZipFileName { get; private set; }

        /// <summary>
        /// The bytes of the current file written so far.
        /// </summary>
        public static long UnZipLength { get; private set; }

        /// <summary>
        /// Unpacks the one entry named entryName (either slash may separate its folders; case is
        /// ignored) to destinationFileName, replacing that file. Throws when the archive cannot
        /// be opened, the password is wrong or there is no such entry.
        /// </summary>
        public static void UnzipFile(string zipFileName, string password, string entryName, string destinationFileName)
        {
            using (ZipFile zip = Open(zipFileName, password))
            {
                int index = zip.FindEntry(entryName.Replace('\\', '/'), true);
                if (index < 0)
                    throw new FileNotFoundException(String.Format("{0} holds no {1}", zipFileName, entryName));

                UnZipCount = 1;
                Extract(zip, zip[index], destinationFileName);
                UnZipCount = 0;
            }
        }

        /// <summary>
        /// Unpacks every entry under outputFolder, keeping the archive's folders and replacing
        /// files already there. An entry that would land outside outputFolder stops the
        /// unpacking with an exception. The archive is deleted afterwards when deleteZipFile is
        /// set.
        /// </summary>
        public static void UnZipFiles(string zipFileName, string outputFolder, string password, bool deleteZipFile)
        {
            string root = Path.GetFullPath(outputFolder);
            Directory.CreateDirectory(root);

            using (ZipFile zip = Open(zipFileName, password))
            {
                UnZipCount = 0;
                foreach (ZipEntry entry in zip)
                {
                    if (entry.IsFile) UnZipCount++;
                }

                foreach (ZipEntry entry in zip)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.Name.Replace('\\', '/')));
                    if (!target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new ZipException("Entry outside the output folder: " + entry.Name);

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                    }
                    else if (entry.IsFile)
                    {
                        Extract(zip, entry, target);
                        UnZipCount--;
                    }
                }
            }

            if (deleteZipFile)
            {
                File.Delete(zipFileName);
            }
        }

        private static ZipFile Open(string zipFileName, string password)
        {
            ZipFile zip = new ZipFile(zipFileName);
            if (!string.IsNullOrEmpty(password))
            {
                zip.Password = password;
            }
            return zip;
        }

        private static void Extract(ZipFile zip, ZipEntry entry, string destinationFileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFileName)));

            UnZipFileName = entry.Name;
            UnZipLength = 0;

            byte[] buffer = new byte[BufferSize];
            using (Stream input = zip.GetInputStream(entry))
            using (FileStream output = File.Create(destinationFileName))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    UnZipLength += read;

                    EventHandler handler = UnZipProgress;
                    if (handler != null)
                    {
                        handler(null, EventArgs.Empty);
                    }
                }
            }
        }
    }
}
