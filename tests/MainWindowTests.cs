using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using SELVOTRA;
using Xunit;

/// <summary>
/// The service pack run as a user runs it, from the main window's button, against the SQL Server
/// stand-in and Data/Tax.db beside the program.
/// </summary>
public class MainWindowTests
{
    private static readonly string folder = Path.GetDirectoryName(typeof(frmMain).Assembly.Location);
    private static readonly string taxFile = Path.Combine(folder, "Data", "Tax.db");
    private const string versionTable = "CREATE TABLE Version(Major int, Revision int);";
    /// <summary>
    /// SQLite's || joins the two integers as text, so Major 2011 and Revision 1 read back as
    /// "2011.1".
    /// </summary>
    private const string versionQuery = "SELECT Major || '.' || Revision FROM Version";

    [Fact]
    public void UpgradesTaxToTheServicePack()
    {
        Tax(versionTable + "INSERT INTO Version VALUES (2010, 25)");
        Assert.Equal(new[] { "The service pack is installed." }, Click());
        Assert.Equal("2011.1", Query(versionQuery));
        // A second run must not update Version again.
        Query("CREATE TRIGGER Unchanged BEFORE UPDATE ON Version BEGIN SELECT RAISE(FAIL, 'updated'); END");
        Assert.Equal(new[] { "The service pack is installed." }, Click());

        // 2009.19 is the other accepted starting point, and it too ends at 2011.1.
        Tax(versionTable + "INSERT INTO Version VALUES (2009, 19)");
        Assert.Equal(new[] { "The service pack is installed." }, Click());
        Assert.Equal("2011.1", Query(versionQuery));
    }

    [Fact]
    public void RefusesOtherStartingPoints()
    {
        File.Delete(taxFile);
        Assert.Equal(new[] { "Server not found" }, Click());
        Tax(versionTable);
        Assert.Equal(new[] { "Version not found" }, Click());
        // Each pair is a refused version and the version its refusal names: below 2009.19 the
        // message asks for 2009.0.0.19, and between that and 2010.25 it asks for 2010.0.0.25.
        string[][] refusals = {
            new[] { "2008.30", "2009.0.0.19" }, new[] { "2009.18", "2009.0.0.19" },
            new[] { "2009.20", "2010.0.0.25" }, new[] { "2010.24", "2010.0.0.25" } };
        foreach(string[] refusal in refusals)
        {
            // For example, "2009.18" becomes VALUES (2009,18), and the Assert after the click
            // checks that it still reads 2009.18.
            Tax(versionTable + "INSERT INTO Version VALUES (" + refusal[0].Replace('.', ',') + ")");
            Assert.Equal(new[] { "Please update the latest version for " + refusal[1] + " before you can run this Service pack." }, Click());
            Assert.Equal(refusal[0], Query(versionQuery));
        }
    }

    [Fact]
    public void LoadsDefaultDataAfterTheScript()
    {
        Tax(versionTable + "INSERT INTO Version VALUES (2010, 25);" +
            "CREATE TABLE Kind(Id int, Name text); CREATE TABLE Item(Id int, KindId int, Note text)");
        string data = Path.Combine(folder, "DefData");
        try
        {
            Directory.CreateDirectory(Path.Combine(data, "2011", "1", "DefDataMaster"));
            Directory.CreateDirectory(Path.Combine(data, "2011", "1", "DefDataDetail"));
            Encoding unicode = new UnicodeEncoding(false, false);
            File.WriteAllText(Path.Combine(data, "2011", "1", "DefDataMaster", "Kind.bcp"), "1\tBook\r\n2\tPen\r\n", unicode);
            File.WriteAllText(Path.Combine(data, "2011", "1", "DefDataDetail", "Item.bcp"), "1\t1\tRed\r\n2\t2\t\r\n", unicode);
            Assert.Equal(new[] { "The service pack is installed." }, Click());
            Assert.Equal("1 Book,2 Pen", Query("SELECT group_concat(Id || ' ' || Name) FROM Kind"));
            Assert.Equal("1 1 Red,2 2 NULL", Query("SELECT group_concat(Id || ' ' || KindId || ' ' || ifnull(Note, 'NULL')) FROM Item"));
            // Without table Item, bcp.exe fails and the window shows it.
            Tax(versionTable + "INSERT INTO Version VALUES (2010, 25); CREATE TABLE Kind(Id int, Name text)");
            Assert.Matches(@"^bcp\.exe could not load .*Item\.bcp$", Click().Single());
        }
        finally
        {
            // DefData is removed even after a failure, so later runs find no default data.
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void WaitCursorShowsWhileInUse()
    {
        // Hand, not the default cursor, shows that disposal restores the form's own earlier
        // cursor.
        using(Form form = new Form { Cursor = Cursors.Hand })
        {
            using(new WaitCursor(form))
            {
                Assert.Same(Cursors.WaitCursor, form.Cursor);
            }
            Assert.Same(Cursors.Hand, form.Cursor);
        }
    }

    /// <summary>
    /// Opens the main window, clicks its button and returns the text of each message box shown,
    /// closing it: the timer ticks in the message box's own loop.
    /// </summary>
    private static List<string> Click()
    {
        List<string> shown = new List<string>();
        using(frmMain window = new frmMain())
        using(Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                // MessageBoxForm and msgbox_text are internal names of the message box form in the
                // WinForms implementation in use, so its text is read by reflection.
                foreach(Form box in Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            window.Show();
            window.Controls.OfType<Button>().Single().PerformClick();
        }
        return shown;
    }

    private static void Tax(string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(taxFile));
        File.Delete(taxFile);
        Query(sql);
    }

    private static object Query(string sql)
    {
        using(SqliteConnection conn = new SqliteConnection("Data Source=" + taxFile))
        {
            conn.Open();
            return new SqliteCommand(sql, conn).ExecuteScalar();
        }
    }
}
