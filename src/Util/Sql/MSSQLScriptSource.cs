/*
 * Splits a T-SQL script, read line by line, into executable batches for InstallScript. Lines are
 * trimmed and collected until a line that is exactly GO, in any case, or the end of the stream
 * ends a batch; empty batches are discarded. A line starting with USE plus whitespace becomes a
 * separate directive entry. If a batch is pending at that point, the batch is returned first and
 * the USE line is held in cachedUseLine for the next call. Each call returns one entry, and null
 * once nothing is left.
 */
using System;
using System.Text;
using System.IO;

namespace Util.Sql {
    public class MSSQLScriptSource : ISqlScriptSource {
        private const string goString = "GO";
        private const string useString = "USE";

        private Stream stream;
        private StreamReader reader;
        /// <summary>
        /// Holds a USE line that was met while a batch was pending. The next call returns it before
        /// reading any further.
        /// </summary>
        private string cachedUseLine;

        public MSSQLScriptSource(Stream stream) {
            if(stream == null) {
                throw new ArgumentNullException("stream", "stream must not be null");
            }
            if(!stream.CanRead) {
                throw new Exception("stream must be readable");
            }
            this.stream = stream;
            reader = new StreamReader(stream);
        }

        /// <summary>
        /// Take the lines "USE [Tax]", "CREATE TABLE A (X int)", "GO", "GO", "INSERT ...".
        /// Successive calls return the directive "USE [Tax]", then the CREATE batch, then the
        /// INSERT batch at end of stream (the second GO only resets an empty buffer), then null.
        /// </summary>
        public SqlScriptLine GetNextScriptLine() {
            SqlScriptLine scriptLine;
            if(cachedUseLine != null) {
                scriptLine = new SqlScriptLine(true, cachedUseLine);
                cachedUseLine = null;
                return scriptLine;
            }
            StringBuilder scriptSegment = new StringBuilder(1024);
            string line = reader.ReadLine();
            string result;
            while(line != null) {
                line = line.Trim();
                string upperLine = line.ToUpper();
                if(upperLine == goString) {
                    result = scriptSegment.ToString().Trim();
                    if(result != string.Empty) {
                        return new SqlScriptLine(false, result);
                    } else {
                        scriptSegment.Length = 0;
                    }
                } else {
                    // USE must be followed by whitespace, so lines such as "USER ..." or a lone
                    // "USE" stay ordinary text.
                    if(upperLine.StartsWith(useString) && upperLine.Length > useString.Length && char.IsWhiteSpace(upperLine, useString.Length)) {
                        result = scriptSegment.ToString().Trim();
                        if(result != string.Empty) {
                            // The pending batch is returned now. The USE line, in its original
                            // case, comes back on the next call.
                            cachedUseLine = line;
                            return new SqlScriptLine(false, result);
                        } else {
                            return new SqlScriptLine(true, line);
                        }
                    } else {
                        if(line.StartsWith("/*") || line.StartsWith("--")) // then comment
                        {
                            result = scriptSegment.ToString().Trim();
                            if(result != string.Empty) {
                                scriptSegment.Append(line);
                                scriptSegment.Append("\r\n");
                            } else if(line.StartsWith("/*")) {
                                // A block comment is dropped up to the line that closes it.
                                string rest = line.Substring(2);
                                while(rest != null && !rest.Contains("*/")) {
                                    rest = reader.ReadLine();
                                }
                            }
                        } else {
                            // Lines are rejoined with CRLF, so each batch keeps its line
                            // structure.
                            scriptSegment.Append(line);
                            scriptSegment.Append("\r\n");
                        }
                    }
                }

                line = reader.ReadLine();
            }
            result = scriptSegment.ToString().Trim();
            if(result != string.Empty) {
                return new SqlScriptLine(false, result);
            }
            return null;
        }
    }
}
