/*
 * Upgrades an existing SQL Server database on a named local instance to version 2011.0. Install
 * first makes sure the instance's Windows service is running. It then reads the database's current
 * Major and Revision from its Version table over a master connection, rejects versions below the
 * required baselines, and walks each later (major, revision) pair up to revision 25. For each
 * pair, InstallScript asks the subclass for a script, runs its batches and USE directives on a
 * fresh connection, and then calls InstallDefaultData. Subclasses supply the instance name, the
 * database name and the scripts.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Util.Sql;

namespace SELVOTRA {
    public abstract class SqlDatabaseInstaller {
        /// <summary>
        /// Target version. The upgrade loop stops after major 2011, and both accepted baselines are
        /// moved to 2011.0.
        /// </summary>
        private const int thisMajor = 2011;
        private const int thisRevision = 0;
        private System.ComponentModel.Container components;

        public abstract string InstanceName {
            get;
        }

        public abstract string DatabaseName {
            get;
        }

        protected abstract ISqlScriptSource GetDatabaseInstallScript(int major, int revision);

        public SqlDatabaseInstaller() {
            InitializeComponent();
        }

        protected void Dispose(bool disposing) {
            if(disposing && components != null) {
                components.Dispose();
            }
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Strips surrounding brackets from a USE target by taking the text between the first '['
        /// and the last ']'. For "[TAX]", start 0 and end 4 give Substring(1, 3) = "TAX". Names
        /// without brackets, and "[]" with nothing inside, come back unchanged.
        /// </summary>
        private string GetDBName(string dbName) {
            int startIndex = dbName.IndexOf('[');
            int endIndex = dbName.LastIndexOf(']');
            if(startIndex >= 0 && endIndex >= 0 && endIndex - startIndex > 1) {
                dbName = dbName.Substring(startIndex + 1, endIndex - 1 - startIndex);
            }
            return dbName;
        }

        /// <summary>
        /// Shows a message and returns false when the database or its version rows are missing or
        /// the version is too old. Returns true once every applicable script has run. Exceptions
        /// from the service check, the scripts or the data loads propagate to the caller.
        /// </summary>
        public bool Install() {
            ValidateService();

            int currentMajor, currentRevision;
            SqlConnection conn = new SqlConnection(MasterConnectionString);
            conn.Open();
            try {
                // Existence is checked in the master catalog first, so ChangeDatabase below is
                // only attempted on a database that is listed there.
                SqlCommand command = new SqlCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = @name", conn);
                command.Parameters.AddWithValue("@name", DatabaseName);
                string result = (string)command.ExecuteScalar();
                if(result == null) {
                    MessageBox.Show("Server not found");
                    return false;
                }
                conn.ChangeDatabase(DatabaseName);
                // ExecuteScalar returns the first column of the first row, or null when the
                // Version table has no rows.
                command = new SqlCommand("SELECT Major FROM Version", conn);
                object majorValue = command.ExecuteScalar();
                if(majorValue == null) {
                    MessageBox.Show("Version not found");
                    return false;
                }
                command = new SqlCommand("SELECT Revision FROM Version", conn);
                object revisionValue = command.ExecuteScalar();
                if(revisionValue == null) {
                    MessageBox.Show("Revision not found");
                    return false;
                }
                currentMajor = (int)majorValue;
                currentRevision = (int)revisionValue;
                // The checks run in order, so each branch assumes the earlier ones failed.
                // Anything before 2009, and 2009 below revision 19, is rejected. Exactly 2009.19
                // or 2010.25 becomes 2011.0, so the loop below runs only 2011 revisions 1 to 25.
                // Version 2011 or later keeps its own numbers, and so does 2010 past revision 25.
                if (currentMajor < 2009)
                {
                
                    MessageBox.Show("Please update the latest version for 2009.0.0.19 before you can run this Service pack.");
                    return false;
                
                }
                else if (currentMajor == 2009 && currentRevision < 19)
                {
                
                    MessageBox.Show("Please update the latest version for 2009.0.0.19 before you can run this Service pack.");
                    return false;
                
                }
                else if (currentMajor == 2009 && currentRevision == 19)
                {

                    currentMajor = thisMajor;
                    currentRevision = thisRevision;
                
                
                }
                else if (currentMajor < 2010)
                {

                    MessageBox.Show("Please update the latest version for 2010.0.0.25 before you can run this Service pack.");
                    return false;

                }
                else if (currentMajor == 2010 && currentRevision < 25)
                {

                    MessageBox.Show("Please update the latest version for 2010.0.0.25 before you can run this Service pack.");
                    return false;

                }
                else if (currentMajor == 2010 && currentRevision == 25)
                {

                    currentMajor = thisMajor;
                    currentRevision = thisRevision;


                }

                
            } finally {
                // The connection is closed before any script runs, because InstallScript opens its
                // own connection for each script.
                conn.Close();
            }
            // Starting from 2011.3, this installs 2011.4 through 2011.25; from the 2011.0 baseline
            // it installs 2011.1 through 2011.25. Revisions go up to 25 for each major, and pairs
            // with no script are skipped inside InstallScript. A current major above 2011 installs
            // nothing.
            for(int major = currentMajor; major <= thisMajor; major++) {
                if(major == currentMajor) {
                    for(int revision = currentRevision + 1; revision <= 25; revision++) {
                        InstallScript(major, revision);
                    }
                } else {
                    for(int revision = 1; revision <= 25; revision++) {
                        InstallScript(major, revision);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs one revision's script when the subclass returns a source, then loads that
        /// revision's default data. With no source, neither step happens.
        /// </summary>
        private void InstallScript(int major, int revision) {
            ISqlScriptSource scriptSource = GetDatabaseInstallScript(major, revision);
            if(scriptSource != null) {
                // The connection starts on master, so statements before any USE directive run
                // against master.
                SqlConnection conn = new SqlConnection(MasterConnectionString);
                conn.Open();
                try {
                    SqlScriptLine scriptLine = scriptSource.GetNextScriptLine();
                    while(scriptLine != null) {
                        string commandText = scriptLine.ScriptLine.Trim();
                        if(commandText != string.Empty) {
                            // Directives are uppercased and only USE is acted on, switching the
                            // connection's database. Any other directive is ignored.
                            if(scriptLine.Directive) {
                                commandText = commandText.ToUpper();
                                if(commandText.StartsWith("USE")) {
                                    string dbName = commandText.Substring(3).Trim();
                                    conn.ChangeDatabase(GetDBName(dbName));
                                }
                            } else {
                                SqlCommand command = new SqlCommand(commandText, conn);
                                // Allows 1200 seconds per batch, well beyond the 30-second
                                // default, for long upgrade statements.
                                command.CommandTimeout = 1200;
                                command.ExecuteNonQuery();
                            }
                        }
                        scriptLine = scriptSource.GetNextScriptLine();
                    }
                } finally {
                    conn.Close();
                }
                //data initialization
                InstallDefaultData(major, revision);
            }
        }

        /// <summary>
        /// Number of seconds ValidateService keeps polling for the service to reach Running before
        /// giving up.
        /// </summary>
        protected virtual int ServiceWaitTime {
            get {
                return 300;
            }
        }

        /// <summary>
        /// Connection string used to connect to the server
        /// </summary>
        public virtual string MasterConnectionString
        {
            get
            {

                // Pooling=False makes Close release the physical connection. Integrated Security
                // connects as the current Windows account.
                return String.Format("Data Source=(local)\\{0};" +
                "Database=master;" +
                "Integrated Security=SSPI;" +
                "Pooling=False",
                InstanceName);
            }

        }

        public virtual string ConnectionString
        {
            get
            {

                return String.Format("Data Source=(local)\\{0};" +
                "Database={1};" +
                "Integrated Security=SSPI;" +
                "Pooling=False",
                InstanceName, DatabaseName);
            }

        }

        /// <summary>
        /// This function is for start the service and wait until the service is online
        /// </summary>
        protected void ValidateService() {
            try {
                // The Windows service for a named SQL Server instance is called MSSQL$ followed by
                // the instance name.
                ServiceController controller = new ServiceController("MSSQL$" + InstanceName);
                if(controller.Status != ServiceControllerStatus.Running) {
                    controller.Start();
                    DateTime start = DateTime.Now;
                    // Polls every two seconds, so the default 300 seconds allows about 150 checks
                    // before the final Refresh decides the outcome.
                    while((DateTime.Now - start).TotalSeconds <= ServiceWaitTime) {
                        Thread.Sleep(2000);
                        controller.Refresh();
                        if(controller.Status == ServiceControllerStatus.Running) {
                            break;
                        }
                    }
                    controller.Refresh();
                    if(controller.Status != ServiceControllerStatus.Running) {
                        throw new Exception("MSSQL Server takes too long to start");
                    }
                }
            } catch(Exception ex) {
                // Any failure, including the timeout above or a missing service, is rethrown with
                // this prefix and with the original kept as the inner exception.
                throw new Exception("Unable to access MSSQL Server: " + ex.Message, ex);
            }
        }

        protected string LoadManifestResource(string name) {
            // GetCallingAssembly returns the assembly of the method that called this one, so
            // resources are looked up where the subclass's GetDatabaseInstallScript lives.
            Assembly asm = Assembly.GetCallingAssembly();
            string result;

            // A missing resource name gives null rather than an exception, and callers treat null
            // as "no script".
            if(asm.GetManifestResourceInfo(name) != null) {
                using(StreamReader reader = new StreamReader(asm.GetManifestResourceStream(name))) {
                    result = reader.ReadToEnd();
                }
            } else {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Called after each script that ran; does nothing unless a subclass overrides it.
        /// </summary>
        protected virtual void InstallDefaultData(int major, int revision) {
        }
    }
}
