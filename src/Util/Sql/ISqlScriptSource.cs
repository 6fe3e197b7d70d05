/*
 * Returns a script one entry per call; InstallScript keeps reading until it gets null.
 */
namespace Util.Sql {
    public interface ISqlScriptSource {
        SqlScriptLine GetNextScriptLine();
    }
}
