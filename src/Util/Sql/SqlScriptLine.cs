/*
 * Immutable pair returned by script sources. Directive set to true marks a USE line that
 * InstallScript applies with ChangeDatabase, and false marks a batch to execute. The text is never
 * null, because the constructor rejects null.
 */
using System;

namespace Util.Sql {
    public class SqlScriptLine {
        private bool directive;
        private string scriptLine;

        public SqlScriptLine(bool directive, string scriptLine) {
            if(scriptLine == null) {
                throw new ArgumentNullException("scriptLine", "scriptLine must not be null");
            }
            this.directive = directive;
            this.scriptLine = scriptLine;
        }

        public bool Directive {
            get {
                return directive;
            }
        }

        public string ScriptLine {
            get {
                return scriptLine;
            }
        }
    }
}
