/*
 * Feeds MSSQLScriptSource one ASCII script and checks each line it returns. Leading comments are
 * dropped, GO in either case ends a batch with empty batches skipped, USE lines become directives,
 * and a comment inside a batch stays.
 */
using System.IO;
using System.Text;
using Util.Sql;
using Xunit;

public class ScriptSourceTests
{
    [Fact]
    public void SplitsBatchesAndDirectives()
    {
        string script = "/* dropped\r\n   USE x\r\n*/\r\n-- dropped\r\n/* dropped */\r\nUSE [Tax]\r\nUPDATE A SET B = 1\r\ngo\r\nGO\r\n" +
            "SELECT 1\r\n-- kept\r\n  USE Tax2\r\nUSER x\r\nGO\r\nSELECT 2";
        MSSQLScriptSource source = new MSSQLScriptSource(new MemoryStream(Encoding.ASCII.GetBytes(script)));
        // USER x stays a plain line, so USE must stand as a word.
        string[] expected = { "+USE [Tax]", "-UPDATE A SET B = 1", "-SELECT 1\r\n-- kept", "+USE Tax2", "-USER x", "-SELECT 2" };
        foreach(string line in expected)
        {
            SqlScriptLine scriptLine = source.GetNextScriptLine();
            Assert.Equal(line, (scriptLine.Directive ? "+" : "-") + scriptLine.ScriptLine);
        }
        Assert.Null(source.GetNextScriptLine());
    }
}
