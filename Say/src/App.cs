/*
 * Holds shared folder paths: the user's documents folder, a Say folder inside it, and the system
 * temp folder.
 */
using System.IO;

namespace Say
{
    public class App
    {
        public static readonly string MYDOCUMENTS = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        public static readonly string SAVEDIR = Path.Combine(MYDOCUMENTS, "Say");
        public static readonly string TMP = Path.GetTempPath();

    }
}
