// Stand-in for SQL Server's bulk copy program bcp.exe, doing only the call that SELVOTRA's installer
// makes: "DB..table in "file" -S server -T -E -w". It reads the file in Unicode character format
// (UTF-16LE, a tab between fields, a line end after each row, an empty field as NULL) and inserts
// each row into the table through SqlClient with integrated security.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace Bcp {
    public static class Program {
        public static int Main(string[] args) {
            try {
                string[] target = args[0].Split(new[] { ".." }, StringSplitOptions.None);
                string server = args[Array.IndexOf(args, "-S") + 1];
                // Mono drops the backslash of "(local)\NAME" before it reaches here.
                if(server.StartsWith("(local)") && !server.Contains("\\")) {
                    server = server.Insert(7, "\\");
                }
                string[] rows = File.ReadAllText(args[2], Encoding.Unicode).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                using(SqlConnection conn = new SqlConnection(string.Format(
                    "Data Source={0};Database={1};Integrated Security=SSPI;Pooling=False", server, target[0]))) {
                    conn.Open();
                    foreach(string row in rows) {
                        string[] fields = row.Split('\t');
                        SqlCommand command = new SqlCommand(string.Format("INSERT INTO [{0}] VALUES ({1})",
                            target[1], string.Join(", ", fields.Select((field, i) => "@p" + i))), conn);
                        for(int i = 0; i < fields.Length; i++) {
                            command.Parameters.AddWithValue("@p" + i, fields[i] == "" ? (object)DBNull.Value : fields[i]);
                        }
                        command.ExecuteNonQuery();
                    }
                }
                Console.WriteLine("{0} rows copied.", rows.Length);
                return 0;
            } catch(Exception ex) {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
