using System;
using System.IO;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Copies the unit's data (VarsRoot) to the backup module and back. The backup module holds
    /// the latest copy in BbmRoot\Backup.Latest. Every failure throws, for the caller to report.
    /// </summary>
    public class SystemMaintenanceService
    {
        private const string LatestFolderName = "Backup.Latest";

        /// <summary>
        /// The copy is made beside Backup.Latest first and only then takes its place, so a
        /// backup cut short leaves the previous one whole.
        /// </summary>
        public void Backup(IPaths paths)
        {
            string latest = LatestFolder(paths);
            string fresh = latest + ".new";

            if (Directory.Exists(fresh))
            {
                Directory.Delete(fresh, true);
            }

            CopyFolder(paths.VarsRoot, fresh);

            if (Directory.Exists(latest))
            {
                Directory.Delete(latest, true);
            }

            Directory.Move(fresh, latest);
        }

        /// <summary>
        /// Copies the latest backup over VarsRoot, replacing the files it holds; files that
        /// are not in the backup are left as they are.
        /// </summary>
        public void Restore(IPaths paths)
        {
            string latest = LatestFolder(paths);
            if (!Directory.Exists(latest))
            {
                throw new DirectoryNotFoundException("No backup found in " + latest);
            }

            CopyFolder(latest, paths.VarsRoot);
        }

        private static string LatestFolder(IPaths paths)
        {
            if (paths.BbmRoot == null)
            {
                throw new InvalidOperationException("No backup module is fitted");
            }

            return Path.Combine(paths.BbmRoot, LatestFolderName);
        }

        private static void CopyFolder(string source, string destination)
        {
            if (!Directory.Exists(source))
            {
                throw new DirectoryNotFoundException("Folder not found: " + source);
            }

            Directory.CreateDirectory(destination);

            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }

            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(destination, Path.GetFileName(folder)));
            }
        }
    }
}
