using System.IO;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Lays the data folders out around the install. The install root is the folder above the
    /// exe's folder (an update unpacks into it, so data is kept outside the exe's folder):
    /// <code>
    /// &lt;install root&gt;\Vars\&lt;unit id&gt;                       VarsRoot
    /// &lt;install root&gt;\Vars\&lt;unit id&gt;\&lt;software version&gt;  ShellVarsRoot
    /// &lt;install root&gt;\Bbm                                 BbmRoot, only while it exists
    /// </code>
    /// </summary>
    public class Paths : IPaths
    {
        private const string VarsFolderName = "Vars";
        private const string BbmFolderName = "Bbm";

        public string ShellVarsRoot { get; private set; }
        public string VarsRoot { get; private set; }
        public string BbmRoot { get; private set; }

        /// <summary>
        /// unitId keys the unit's folder; a development unit passes "DEV" so that every
        /// development machine shares one folder. softwareVersion names this shell version's
        /// folder inside it. The backup module counts as fitted when its folder exists now.
        /// Nothing is created here.
        /// </summary>
        public void Init(string exePath, string unitId, string softwareVersion)
        {
            string exeFolder = Path.GetDirectoryName(Path.GetFullPath(exePath));
            string installRoot = Directory.GetParent(exeFolder)?.FullName ?? exeFolder;

            this.VarsRoot = Path.Combine(installRoot, VarsFolderName, unitId);
            this.ShellVarsRoot = Path.Combine(this.VarsRoot, softwareVersion);

            string bbmRoot = Path.Combine(installRoot, BbmFolderName);
            this.BbmRoot = Directory.Exists(bbmRoot) ? bbmRoot : null;
        }
    }
}
