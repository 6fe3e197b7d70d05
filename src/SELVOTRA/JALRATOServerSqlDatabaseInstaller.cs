/*
 * Binds the generic installer to the JALRATO instance and its Tax database. Upgrade scripts come
 * from resources embedded in the assembly holding this class. After each script runs, the default
 * data for that same version is bulk-loaded by running bcp.exe once per .bcp file in folders
 * beside the assembly.
 */
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Util.Sql;

namespace SELVOTRA
{
    public class JALRATOServerSqlDatabaseInstaller : SqlDatabaseInstaller
    {
        public JALRATOServerSqlDatabaseInstaller()
        {
        }

        public override string InstanceName
        {
            get
            {
                return "JALRATO";
            }
        }

        public override string DatabaseName
        {
            get
            {
                return "Tax";
            }
        }

        
        /// <summary>
        /// Returns null when no embedded resource has this name, and InstallScript then skips the
        /// revision. The text is re-encoded as UTF-8 so MSSQLScriptSource can read it as a stream.
        /// </summary>
        protected override ISqlScriptSource GetDatabaseInstallScript(int major, int revision) {
            // For example, major 2011 and revision 3 give "SELVOTRA.DBInstall.2011.3.sql". Numbers
            // are not padded.
            string name = string.Format("SELVOTRA.DBInstall.{0}.{1}.sql", major, revision);
            string text = LoadManifestResource(name);
            if(text != null) {
                MemoryStream stream = new MemoryStream(
                    Encoding.UTF8.GetBytes(text));
                return new MSSQLScriptSource(stream);
            }
            return null;
        }

        protected override void InstallDefaultData(int major, int revision)
        {
            // Master files load before detail files for the same revision.
            string[] subFolders = { "DefDataMaster", "DefDataDetail" };
            string basePath = System.IO.Path.GetDirectoryName(typeof(JALRATOServerSqlDatabaseInstaller).Assembly.Location);
            
            for(int i = 0; i < subFolders.Length; i++)
            {
                // For major 2011, revision 3 this is <assembly
                // folder>\DefData\2011\3\DefDataMaster. A folder that does not exist is skipped
                // without error.
                string path = System.IO.Path.Combine(basePath, string.Format("DefData\\{0}\\{1}\\{2}", major, revision, subFolders[i]));
                if(System.IO.Directory.Exists(path))
                {
                    string[] files = System.IO.Directory.GetFiles(path, "*.bcp");
                    foreach(string filePath in files)
                    {
                        ProcessStartInfo psi = new ProcessStartInfo("bcp.exe");
                        // The file name is the target table, so Customer.bcp loads into
                        // Tax..Customer on (local)\JALRATO.
                        string table = System.IO.Path.GetFileNameWithoutExtension(filePath);
                        // -T uses a trusted Windows connection, -E keeps identity values from the
                        // file, and -w reads Unicode character data.
                        psi.Arguments = string.Format("{0}..{1} in \"{2}\" -S (local)\\{3} -T -E -w", 
                            this.DatabaseName,
                            table,
                            filePath,
                            this.InstanceName);
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        using(Process p = Process.Start(psi))
                        {
                            // Files load one at a time. A non-zero exit stops the whole install
                            // with an exception, and files loaded before it stay loaded.
                            p.WaitForExit();
                            if(p.ExitCode != 0)
                            {
                                throw new System.Exception(string.Format("bcp.exe could not load {0}", filePath));
                            }
                        }
                    }

                    // Runs once for each folder that exists, after that folder's files are loaded.
                    base.InstallDefaultData(major, revision);
                }
            }
        }
    }
}
