using System;
using System.IO;

namespace Telririx.Unit.Shell
{
	/// <summary>
	/// Saves state files with increasing ten-digit numbers in a subfolder and keeps only the newest
	/// valid ones.
	/// </summary>
	public class NvrManager
	{
        public delegate bool LoadNvrDelegate(string fileName);
        public delegate void SaveNvrDelegate(string fileName);
        public delegate bool ValidateNvrDelegate(string fileName);

		public string NvrRoot;
		private long latestFileNumber;
		private int numberOfHistoricFilesToKeep;

		public NvrManager(string nvrRoot)
		{
            // save off the params
            this.NvrRoot = nvrRoot;

            this.latestFileNumber = 0;
            this.numberOfHistoricFilesToKeep = 5;
        }

		/// <summary>
		/// Returns the number of the newest valid file that loaded, or 0 when the folder is new,
		/// empty or nothing loads. The save counter carries on from the highest file number found,
		/// even if that file was invalid.
		/// </summary>
		public long Load(string subFolder, ValidateNvrDelegate validateNvrDelegate, LoadNvrDelegate loadNvrDelegate)
		{
            int fileCount = 0;
			long latestFileNumber = 0;
			string latestFileName = null;

			string dir = System.IO.Path.Combine(NvrRoot, subFolder);
			this.latestFileNumber = 0;

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                return 0;
            }

			// get the list of all files
			string[] fileNameList = Directory.GetFiles(dir, "0?????????.nvr");
			Array.Sort(fileNameList);

			// scan backwards through the list to find the last good file
            for (int i=fileNameList.Length-1;i>=0;i--)
			{
                // save off the current filename
                string fileName = fileNameList[i];

                // get the filenumber
                string fileNumString = fileName.Substring(dir.Length);
                if (fileNumString.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    fileNumString = fileNumString.Substring(1);
                }
                // Strips ".nvr" to leave the number; for example 0000000012.nvr gives 12.
                fileNumString = fileNumString.Substring(0, fileNumString.Length - 4);

                // save off the highest file number
                long fileNumber;
                if (!long.TryParse(fileNumString, out fileNumber))
                {
                    continue;
                }
				if (this.latestFileNumber==0)
				{
					this.latestFileNumber = fileNumber;
				}
            
                // Once five valid files have been counted, every older file is deleted without
                // being validated.
                if (fileCount >= numberOfHistoricFilesToKeep)
                {
                    File.Delete(fileName);
                    continue;
                }

                // try to validate the file
                if (validateNvrDelegate(fileName))
                {
                    // keep track of the number of validated files
                    if (++fileCount == 1)
                    {
						// save off the filename fo the first (and latest) valid file
						latestFileNumber = fileNumber;
						latestFileName = fileName;
                    }
                }
                else
                {
                    // Invalid files are deleted so they are not found again on a later load.
                    File.Delete(fileName);
                }
            }

            // try to load the nvr from the latest file
			if (!String.IsNullOrEmpty(latestFileName) && loadNvrDelegate(latestFileName))
			{
				return latestFileNumber;
			}
			else
			{
				return 0;
			}
		}

		public void Save(string subFolder, SaveNvrDelegate saveNvrDelegate)
		{
			// The counter is advanced before the name is built, so after Load finds 12 the next
			// save writes 0000000013.nvr. Load must run first, or numbering starts again from 1.
			string fileName = Path.Combine(NvrRoot, subFolder, String.Format("{0:0000000000}.nvr", ++latestFileNumber));
			saveNvrDelegate(fileName);
		}
    }
}
