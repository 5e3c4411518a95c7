/*
 * Loads and saves data in a subfolder through caller-supplied delegates: validate and load each
 * report success as a bool, and save writes a named file.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public delegate bool ValidateNvrDelegate(string fileName);

    public delegate bool LoadNvrDelegate(string fileName);

    public delegate void SaveNvrDelegate(string fileName);

    public interface INvrStore
    {
        long Load(string subFolder, ValidateNvrDelegate validateNvrDelegate, LoadNvrDelegate loadNvrDelegate);

        void Save(string subFolder, SaveNvrDelegate saveNvrDelegate);
    }
}
