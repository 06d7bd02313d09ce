/*
 * Drives a split-flap message board over its local HTTP API. Link cleans up the address, sends the
 * key as a default header and proves it by reading the current message; if the board answers but
 * rejects the key, the same value is exchanged as an enablement token for a new key. Link, Read,
 * Write and Dispose share one HTTP helper under cLock, and each parsed read resets Rows and
 * Columns, so Show lays text out for the size last seen. Static helpers map characters to codes
 * and back, and Layout splits, tokenises, word-wraps and centres text into a code grid.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECVestaboard : IDisposable
    {
        /// <summary>
        /// Used whenever Link is given a port of zero or less.
        /// </summary>
        public const int defPort = 7000;

        /// <summary>
        /// isNote is true only for exactly 3 x 15; any other size read back counts as the larger
        /// board.
        /// </summary>
        public const int flagshipRows = 6, flagshipCols = 22, noteRows = 3, noteCols = 15;

        // Strategies the board animates a push with (empty string = board's default).
        public static readonly string[] Strategies = { string.Empty, "column", "reverse-column", "row", "diagonal", "top-left", "bottom-right" };

        /// <summary>
        /// A character's position here is its board code: space is 0, 'A' is 1, '1' is 27 and ')'
        /// is 42. Code and Character both rely on this order.
        /// </summary>
        private static readonly string glyphs = " ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890!@#$()";

        /// <summary>
        /// These run only after the lock is released. onApiKey receives the key issued by a token
        /// exchange.
        /// </summary>
        public Action<string> onError, onApiKey;
        public Action onInvalidKey;

        /// <summary>
        /// The setter also updates a helper that already exists. protectedLink copies the stored
        /// value into a newly created helper, so this can be set before or after Link.
        /// </summary>
        public Action<string> onConsole
        {
            get { return myConsole; }
            set
            {
                myConsole = value;
                if (myHttp != null) myHttp.onConsole = value;
            }
        }

        public Action<string, Exception> onException
        {
            get { return myException; }
            set
            {
                myException = value;
                if (myHttp != null) myHttp.onException = value;
            }
        }

        /// <summary>
        /// A read with a 200 reply sets this true and a read with no answer sets it false. Write
        /// sets it to whether any answer came back.
        /// </summary>
        public bool isLinked { get; private set; }
        public string Host { get; private set; } = string.Empty;
        public int Port { get; private set; } = defPort;
        public string ApiKey { get; private set; } = string.Empty;
        /// <summary>
        /// Both dimensions are overwritten by every read whose reply parses into a non-empty grid.
        /// </summary>
        public int Rows { get; private set; } = flagshipRows;
        public int Columns { get; private set; } = flagshipCols;
        public bool isNote { get { return Rows == noteRows && Columns == noteCols; } }

        /// <summary>
        /// Serialises Link, Read, Write and Dispose on the one helper. onConsole and onException
        /// can still fire while the lock is held.
        /// </summary>
        object cLock = new object();

        Action<string> myConsole;
        Action<string, Exception> myException;

        SOLNOTECHttp myHttp = null;

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECVestaboard.Dispose");
            lock (cLock)
            {
                // Once the helper is dropped, Read returns null and Write returns false until Link
                // builds a new helper.
                myHttp?.Dispose(); myHttp = null;
                isLinked = false;
            }
        }

        public bool Link(string host, int port, string keyOrToken)
        {
            onConsole?.Invoke($"SOLNOTECVestaboard.Link(\"{host}\", \"{port}\")");
            string err = null;
            string generatedKey = null;
            bool invalidKey = false;
            bool linked = false;
            lock (cLock)
            {
                // An exception is passed to onException and Link returns false. Any err or key set
                // before the throw is still reported below.
                try { linked = protectedLink(host, port, keyOrToken, ref err, ref generatedKey, ref invalidKey); }
                catch (Exception e) { onException?.Invoke("SOLNOTECVestaboard.Link", e); }
            }
            // These run after the lock is released, in this order: error text, then the new key,
            // then the invalid-key signal.
            if (err != null) onError?.Invoke(err);
            if (generatedKey != null) onApiKey?.Invoke(generatedKey);
            if (invalidKey) onInvalidKey?.Invoke();
            return linked;
        }

        bool protectedLink(string host, int port, string keyOrToken, ref string err, ref string generatedKey, ref bool invalidKey)
        {
            onConsole?.Invoke($"SOLNOTECVestaboard.protectedLink(\"{host}\", \"{port}\")");
            // Cleared first, so a failed relink leaves the board reported as unlinked.
            isLinked = false;
            Host = normaliseHost(host);
            Port = port > 0 ? port : defPort;
            ApiKey = (keyOrToken ?? string.Empty).Trim();
            // With either value missing, the helper is not created and no request is sent.
            if (Host.Length == 0 || ApiKey.Length == 0)
            {
                err = "SOLNOTEC Vestaboard - address and Local API key are both required";
                return false;
            }
            // The helper is created once and reused by every later Link.
            if (myHttp == null)
            {
                myHttp = new SOLNOTECHttp(false, true);
                myHttp.onConsole = myConsole; myHttp.onException = myException;
            }
            if (!myHttp.Link($"http://{Host}:{Port}", 10, "/")) { err = $"SOLNOTEC Vestaboard - could not start HTTP for {Host}:{Port}"; return false; }
            setRequestHeader(ApiKey);
            // A 200 reply means the key works as given.
            if (protectedReadBoard(ref err)) return true;
            // With no answer, or a Later outcome, the key cannot be judged, so there is no
            // exchange. protectedReadBoard has already set err.
            if (!myHttp.Answered || myHttp.Outcome == HttpOutcome.Later) return false;

            onConsole?.Invoke($"SOLNOTECVestaboard.protectedLink - not 200 Ok ({myHttp.Status}); trying token exchange with local_api_token");
            // The board answered but not with 200, so the value is tried as an enablement token.
            string token = exchangeToken(ApiKey);
            if (string.IsNullOrEmpty(token))
            {
                // An answered exchange with no key means the value was rejected. Otherwise the
                // board stopped answering, and that is reported as an error.
                if (myHttp.Answered && myHttp.Outcome != HttpOutcome.Later) invalidKey = true;
                else err = failureMessage();
                return false;
            }
            // The issued key replaces the stored key and the header, and is reported through
            // onApiKey. A second read then confirms that it works.
            ApiKey = token; generatedKey = token; setRequestHeader(ApiKey);
            return protectedReadBoard(ref err);
        }

        bool protectedReadBoard(ref string err)
        {
            onConsole?.Invoke("SOLNOTECVestaboard.protectedReadBoard");
            int[][] read = protectedReadRows();
            // A 200 reply links the board even when the body gives no grid. In that case err
            // carries an informational size message, which Link passes on to onError.
            if (myHttp.Succeeded) { isLinked = true; if (read == null) err = $"Vestaboard {Rows} x {Columns} (blank)"; return true; }
            // A plain rejection leaves err null, so protectedLink can still try the token
            // exchange.
            if (!myHttp.Answered || myHttp.Outcome == HttpOutcome.Later) err = failureMessage();
            return false;
        }

        // why the board could not be used: no answer at all, or an answer other than 200 Ok
        string failureMessage()
        {
            if (!myHttp.Answered) return $"SOLNOTEC Vestaboard - {Host}:{Port} is not answering ({myHttp.NoAnswerReason})";
            return $"SOLNOTEC Vestaboard - {Host}:{Port} not 200 Ok ({myHttp.Status})";
        }

        // users may enter a full address: "http://192.168.1.50:7000/" -> "192.168.1.50"; strip any scheme/path/port.
        static string normaliseHost(string host)
        {
            string h = (host ?? string.Empty).Trim();
            int scheme = h.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) h = h.Substring(scheme + 3);
            int path = h.IndexOf('/');
            if (path >= 0) h = h.Substring(0, path);
            int colon = h.LastIndexOf(':');
            int p;
            if (colon > 0 && h.IndexOf(':') == colon && int.TryParse(h.Substring(colon + 1), out p)) h = h.Substring(0, colon);
            return h.Trim();
        }

        void setRequestHeader(string key)
        {
            onConsole?.Invoke("SOLNOTECVestaboard.setRequestHeader");
            // The header is added as a default, so every later request from the helper carries it.
            myHttp.AddDefaultHeader("X-Vestaboard-Local-Api-Key", key);
        }

        string exchangeToken(string token)
        {
            onConsole?.Invoke("SOLNOTECVestaboard.exchangeToken");
            // The token goes in the X-Vestaboard-Local-Api-Enablement-Token header of the enablement POST. The reply's
            // apiKey is the new local key.
            string response = myHttp.sendString("/local-api/enablement", "POST",
                null, new Dictionary<string, string> { { "X-Vestaboard-Local-Api-Enablement-Token", token } },
                "/");
            onConsole?.Invoke($"SOLNOTECVestaboard.exchangeToken - {myHttp.Status}");
            // Any failure returns an empty string. A reply that is not JSON throws from
            // JToken.Parse into the caller's catch, and a reply that is not an object gives an
            // empty string.
            if (!myHttp.Succeeded || string.IsNullOrEmpty(response)) return string.Empty;
            JObject result = JToken.Parse(response) as JObject;
            return ((string)result?["apiKey"] ?? string.Empty).Trim();
        }

        // rows[0] is the top row, columns[0] is leftmost.
        // returns null when nothing usable was read
        public int[][] Read()
        {
            onConsole?.Invoke("SOLNOTECVestaboard.Read");
            lock (cLock)
            {
                try
                {
                    // Before the first Link there is no helper, so nothing is read.
                    if (myHttp == null) return null;
                    int[][] read = protectedReadRows();
                    // An answered non-200 reply leaves isLinked unchanged.
                    if (myHttp.Succeeded) isLinked = true;
                    if (!myHttp.Answered) isLinked = false;
                    return read;
                }
                catch (Exception e) { onException?.Invoke("SOLNOTECVestaboard.Read", e); return null; }
            }
        }

        int[][] protectedReadRows()
        {
            onConsole?.Invoke("SOLNOTECVestaboard.protectedReadRows");
            string response = myHttp.getString("/local-api/message", 1);
            if (!myHttp.Succeeded || string.IsNullOrEmpty(response)) return null;
            int[][] rows = null;
            try
            {
                JToken t = JToken.Parse(response);
                // The reply may be a bare array, or an object holding a "message" array or,
                // failing that, a "characters" array.
                if (t is JObject) t = t["message"] ?? t["characters"];
                // A ragged or non-integer grid makes ToObject throw. The exception is logged and
                // the read returns null.
                if (t is JArray) rows = t.ToObject<int[][]>();
            }
            catch (Exception e) { onConsole?.Invoke("SOLNOTECVestaboard.protectedReadRows - unexpected reply - " + e.Message); }
            // Columns comes from the first row only; later rows are not checked against it.
            if (rows == null || rows.Length == 0 || rows[0] == null || rows[0].Length == 0) return null;
            Rows = rows.Length; Columns = rows[0].Length;
            onConsole?.Invoke($"SOLNOTECVestaboard.protectedReadRows - {Rows} x {Columns}{(isNote ? " note" : string.Empty)}");
            return rows;
        }

        // WRITE - value arrays of character codes, as Read returns (2D arrays [Rows][Columns])
        public bool Write(int[][] board, string strategy = null, int stepMs = 0, int stepSize = 0)
        {
            onConsole?.Invoke($"SOLNOTECVestaboard.Write - strategy: {strategy} stepMs: {stepMs} stepSize: {stepSize}");
            string err = null;
            bool written = false;
            lock (cLock)
            {
                try
                {
                    // A null board returns false without raising onError.
                    if (myHttp == null || board == null) return false;
                    string body;
                    // With no strategy the body is the bare array. With a strategy it becomes an
                    // object, and the step fields are added only when they are positive.
                    if (string.IsNullOrEmpty(strategy)) body = JsonConvert.SerializeObject(board);     // simple form
                    else
                    {
                        Dictionary<string, object> message = new Dictionary<string, object> { { "characters", board }, { "strategy", strategy } };
                        if (stepMs > 0) message["step_interval_ms"] = stepMs;
                        if (stepSize > 0) message["step_size"] = stepSize;
                        body = JsonConvert.SerializeObject(message);
                    }
                    string response = myHttp.postString("/local-api/message", body, null, "/");
                    onConsole?.Invoke($"SOLNOTECVestaboard.Write - reply: {(myHttp.Answered ? myHttp.Status.ToString() : myHttp.NoAnswerReason)} - {response}");
                    written = myHttp.Succeeded;
                    // A non-200 answer still counts as linked, because the board answered.
                    isLinked = myHttp.Answered;
                    if (!written) err = myHttp.Answered ? $"SOLNOTEC Vestaboard - write failed ({myHttp.Status})" : failureMessage();
                }
                catch (Exception e) { onException?.Invoke("SOLNOTECVestaboard.Write", e); }
            }
            if (err != null) onError?.Invoke(err);
            return written;
        }

        // convenience : show text (lines centred, {n}/{nn} literals - see Layout)
        public bool Show(string text, string strategy = null, int stepMs = 0, int stepSize = 0)
        {
            onConsole?.Invoke($"SOLNOTECVestaboard.Show - {text}");
            // Uses the size from the last parsed read, or 6 x 22 if nothing has been read yet.
            return Write(Layout(text, Rows, Columns, isNote), strategy, stepMs, stepSize);
        }

        // ===================== character set ==================================

        // Character to code. Unmapped characters return -1. They may be sent via {code}.
        public static int Code(char c, bool note = false)
        {
            // Upper-casing first means 'a' and 'A' both give 1.
            c = char.ToUpperInvariant(c);
            int i = glyphs.IndexOf(c);
            if (i >= 0) return i;
            switch (c)
            {
                case '-': return 44;  case '+': return 46;  case '&': return 47;
                case '=': return 48;  case ';': return 49;  case ':': return 50;
                // Straight and curly quotes share one code, and Character gives back the curly
                // form, so a round trip does not restore a straight quote.
                case '\'': case '‘': case '’': return 52;
                case '"': case '“': case '”': return 53;
                case '%': return 54;  case ',': return 55;  case '.': return 56;
                case '/': return 59;  case '?': return 60;
                // degree sign, outside the notes level
                case '°': return note ? -1 : 62;
                // heart forms, at the notes level only
                case '♥': case '❤': return note ? 62 : -1;
            }
            return -1;
        }

        // the reverse map
        public static string Character(int code, bool note = false)
        {
            // Codes 0 to 42 are read straight from the glyph table.
            if (code >= 0 && code < glyphs.Length) return glyphs[code].ToString();
            switch (code)
            {
                case 44: return "-"; case 46: return "+"; case 47: return "&";
                case 48: return "="; case 49: return ";"; case 50: return ":";
                case 52: return "‘"; case 53: return "“";
                case 54: return "%"; case 55: return ","; case 56: return ".";
                case 59: return "/"; case 60: return "?"; case 62: return note ? "♥" : "°";
            }
            // Any other code comes back in angle brackets; for example, 70 gives "<70>".
            return $"<{code}>";
        }

        // board to text: each row trimmed, blank rows at top and bottom dropped
        public static string Text(int[][] board, bool note = false)
        {
            if (board == null) return string.Empty;
            List<string> rows = new List<string>();
            foreach (int[] r in board)
            {
                StringBuilder sb = new StringBuilder();
                // A null row becomes an empty line. Trimming removes blank padding, and empty rows
                // between text rows are kept.
                if (r != null) foreach (int c in r) sb.Append(Character(c, note));
                rows.Add(sb.ToString().Trim());
            }
            while (rows.Count > 0 && rows[0].Length == 0) rows.RemoveAt(0);
            while (rows.Count > 0 && rows[rows.Count - 1].Length == 0) rows.RemoveAt(rows.Count - 1);
            return string.Join("\n", rows);
        }

        /// <summary>
        /// blank marks layout whitespace. A code 0 from a {0} literal or an unmapped character is
        /// not blank, so it stays inside its word.
        /// </summary>
        struct Tok { public int code; public bool blank; }

        // Build a Rows x Columns array (padded with Blank, which is the zero a new int[Rows][Columns] holds anyway)
        // from text, which can contain newlines and {n} / {nn} literals.
        // Lines are centred horizontally and the block vertically
        public static int[][] Layout(string text, int rows = flagshipRows, int columns = flagshipCols, bool note = false)
        {
            // Sizes below 1 are raised to 1, so the grid is never empty.
            rows = Math.Max(rows, 1); columns = Math.Max(columns, 1);
            int[][] board = new int[rows][];
            for (int r = 0; r < rows; r++) board[r] = new int[columns];
            // Null or empty text gives an all-zero grid.
            if (string.IsNullOrEmpty(text)) return board;

            List<List<int>> lines = new List<List<int>>();
            foreach (string ln in breakText(text)) addLine(tokenise(ln, note), columns, lines);  // 1 newline = 1 line
            while (lines.Count > 0 && lines[lines.Count - 1].Count == 0) lines.RemoveAt(lines.Count - 1);
            // Lines that overflow are cut from the bottom.
            if (lines.Count > rows) lines.RemoveRange(rows, lines.Count - rows);       // keep what fits

            // For example, 2 lines on 6 rows gives top 2, and a 5-cell line on 22 columns gives
            // left 8. Any odd cell of leftover space falls below or to the right.
            int top = (rows - lines.Count) / 2;
            for (int r = 0; r < lines.Count; r++)
            {
                List<int> ln = lines[r];
                int left = (columns - ln.Count) / 2;
                for (int c = 0; c < ln.Count; c++) board[top + r][left + c] = ln[c];
            }
            return board;
        }

        // We want to allow someone to break using real characters or literal code sequences
        static IEnumerable<string> breakText(string text)
        {
            // Each segment becomes one line, and an empty segment becomes an empty line.
            return text.Replace("{nl}", "\n").Replace("{NL}", "\n").Replace('\r', '\n').Split('\n');
        }

        // The text to its chars and blanks
        static List<Tok> tokenise(string s, bool note)
        {
            List<Tok> tokens = new List<Tok>();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // These are the variation selector and the zero-width joiner.
                if (ch == '\uFE0F' || ch == '\u200D') continue;                         // emoji-sequence noise, discarded
                if (ch == '{')
                {
                    int close = s.IndexOf('}', i + 1);
                    int code;
                    // Only a one- or two-digit literal from 0 to 71 is accepted. "{72}" fails, so
                    // '{' falls through as an ordinary character and the digits follow as text.
                    if (close > i && close - i <= 3 && int.TryParse(s.Substring(i + 1, close - i - 1), out code) && code >= 0 && code <= 71)
                    { tokens.Add(new Tok { code = code, blank = false }); i = close; continue; }
                }
                if (char.IsWhiteSpace(ch)) tokens.Add(new Tok { code = 0, blank = true });   // layout blank
                else
                {
                    int code = Code(ch, note);
                    // Mapping to a non-blank 0 keeps the cell inside its word instead of breaking
                    // the word there.
                    tokens.Add(new Tok { code = code < 0 ? 0 : code, blank = false });   // an unmapped character shows as a blank
                }
            }
            return tokens;
        }

        // one breakText line: word wrap at the columns length, breaks at a blank.
        static void addLine(List<Tok> tokens, int columns, List<List<int>> lines)
        {
            List<int> row = new List<int>();
            int i = 0;
            while (i < tokens.Count)
            {
                if (tokens[i].blank) { i++; continue; }                                 // layout skips blank
                List<int> word = new List<int>();
                while (i < tokens.Count && !tokens[i].blank) word.Add(tokens[i++].code);
                // Counts one separator cell before the word. For example, a 10-cell row plus a
                // 4-cell word needs 15, which fits 15 columns.
                int size = row.Count == 0 ? word.Count : row.Count + 1 + word.Count;
                if (size <= columns) { if (row.Count > 0) row.Add(0); row.AddRange(word); continue; }
                // The full row is flushed first. A word longer than a row is then cut into
                // full-width chunks, and its remainder starts the new row.
                if (row.Count > 0) { lines.Add(row); row = new List<int>(); }
                while (word.Count > columns) { lines.Add(word.GetRange(0, columns)); word.RemoveRange(0, columns); }
                row.AddRange(word);
            }
            // The last row is always added, even when empty, so an empty input line still takes up
            // a line.
            lines.Add(row);
        }

    }
}
