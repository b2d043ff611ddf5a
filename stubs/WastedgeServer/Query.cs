// Stand-in for the Wastedge server's query language: written from the query strings built in src/Service/WastedgeTicketService.cs.
// Grammar: expr := and (OR and)*; and := primary (AND primary)*; primary := '(' expr ')' | condition;
// condition := operand (= | != | <> | < | <= | > | >=) operand | operand LIKE operand | operand IN '(' operand, ... ')'.
// Operands are field names, 'quoted text' ('' and \x escapes), numbers, null, true, false.
// Comparisons with a null or missing field are false, except field=null / field!=null (null or empty text counts as null).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WastedgeServer
{
    internal static class Values
    {
        private const NumberStyles Number = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        private static readonly Regex IsoDate = new Regex(@"^\d{4}-\d{2}-\d{2}");

        public static readonly IComparer<string> Comparer = Comparer<string>.Create(
            (a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Compare(a, b));

        // A field value as text: null for null or missing, "true"/"false", invariant numbers, a linked object's $id.
        public static string Text(JToken value)
        {
            switch (value?.Type)
            {
                case null: case JTokenType.Null: case JTokenType.Undefined: return null;
                case JTokenType.Boolean: return (bool)value ? "true" : "false";
                case JTokenType.Object: return Text(value["$id"]);
                case JTokenType.Array: return value.ToString(Formatting.None);
                case JTokenType.Date: return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                default: return Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture);
            }
        }

        // Numbers as numbers, ISO dates as dates, booleans ignoring case, anything else as ordinal text.
        public static int Compare(string a, string b)
        {
            if (decimal.TryParse(a, Number, CultureInfo.InvariantCulture, out decimal x)
                && decimal.TryParse(b, Number, CultureInfo.InvariantCulture, out decimal y))
                return x.CompareTo(y);
            if (IsoDate.IsMatch(a) && IsoDate.IsMatch(b)
                && DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime da)
                && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime db))
                return da.CompareTo(db);
            if (IsBool(a) && IsBool(b))
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            return string.CompareOrdinal(a, b);
        }

        public static bool Equal(string a, string b)
        {
            return a != null && b != null && Compare(a, b) == 0;
        }

        private static bool IsBool(string s)
        {
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class QueryParser
    {
        private struct Token
        {
            public char Kind;   // 's' quoted text, 'w' word, 'o' operator, '(' ')' ','
            public string Text;
        }

        private class Operand
        {
            public bool IsNull;
            public Func<JObject, string> Get;
        }

        private readonly List<Token> _tokens;
        private int _pos;

        private QueryParser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        // Compiles a query into a record filter; throws FormatException for a malformed query.
        public static Func<JObject, bool> Parse(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return r => true;
            var parser = new QueryParser(Tokenize(query));
            Func<JObject, bool> filter = parser.Or();
            if (parser._pos < parser._tokens.Count)
                throw new FormatException($"Unexpected '{parser._tokens[parser._pos].Text}'.");
            return filter;
        }

        private Func<JObject, bool> Or()
        {
            Func<JObject, bool> left = And();
            while (AcceptWord("OR"))
            {
                Func<JObject, bool> a = left, b = And();
                left = r => a(r) || b(r);
            }
            return left;
        }

        private Func<JObject, bool> And()
        {
            Func<JObject, bool> left = Primary();
            while (AcceptWord("AND"))
            {
                Func<JObject, bool> a = left, b = Primary();
                left = r => a(r) && b(r);
            }
            return left;
        }

        private Func<JObject, bool> Primary()
        {
            if (Peek('('))
            {
                _pos++;
                Func<JObject, bool> inner = Or();
                Expect(')');
                return inner;
            }
            return Condition();
        }

        private Func<JObject, bool> Condition()
        {
            Operand left = ReadOperand();
            if (AcceptWord("LIKE"))
            {
                Operand pattern = ReadOperand();
                return r => Like(left.Get(r), pattern.Get(r));
            }
            if (AcceptWord("IN"))
            {
                Expect('(');
                var items = new List<Operand> { ReadOperand(true) };
                while (Peek(','))
                {
                    _pos++;
                    items.Add(ReadOperand(true));
                }
                Expect(')');
                return r => items.Any(item => Values.Equal(left.Get(r), item.Get(r)));
            }

            Token op = Next();
            if (op.Kind != 'o')
                throw new FormatException($"Operator expected instead of '{op.Text}'.");
            Operand right = ReadOperand();
            if (left.IsNull || right.IsNull)
            {
                if (op.Text != "=" && op.Text != "!=" && op.Text != "<>")
                    throw new FormatException($"null can't be compared with '{op.Text}'.");
                Operand other = left.IsNull ? right : left;
                bool wanted = op.Text == "=";
                return r => string.IsNullOrEmpty(other.Get(r)) == wanted;
            }
            Func<int, bool> test;
            switch (op.Text)
            {
                case "=": test = c => c == 0; break;
                case "!=": case "<>": test = c => c != 0; break;
                case "<": test = c => c < 0; break;
                case "<=": test = c => c <= 0; break;
                case ">": test = c => c > 0; break;
                default: test = c => c >= 0; break;
            }
            return r =>
            {
                string a = left.Get(r), b = right.Get(r);
                return a != null && b != null && test(Values.Compare(a, b));
            };
        }

        // In an IN list a bare word is text (ticket_number IN (90000001, LF000023607)), elsewhere a field name.
        private Operand ReadOperand(bool bareIsText = false)
        {
            Token t = Next();
            if (t.Kind == 's')
                return new Operand { Get = r => t.Text };
            if (t.Kind != 'w')
                throw new FormatException($"Value expected instead of '{t.Text}'.");
            string upper = t.Text.ToUpperInvariant();
            if (upper == "NULL")
                return new Operand { IsNull = true, Get = r => null };
            if (bareIsText || upper == "TRUE" || upper == "FALSE" || char.IsDigit(t.Text[0]) || t.Text[0] == '-' || t.Text[0] == '.')
            {
                string constant = upper == "TRUE" || upper == "FALSE" ? t.Text.ToLowerInvariant() : t.Text;
                return new Operand { Get = r => constant };
            }
            return new Operand { Get = r => Values.Text(r.GetValue(t.Text, StringComparison.OrdinalIgnoreCase)) };
        }

        private static bool Like(string value, string pattern)
        {
            if (value == null || pattern == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private bool Peek(char kind)
        {
            return _pos < _tokens.Count && _tokens[_pos].Kind == kind;
        }

        private Token Next()
        {
            if (_pos >= _tokens.Count)
                throw new FormatException("Unexpected end of query.");
            return _tokens[_pos++];
        }

        private bool AcceptWord(string word)
        {
            if (_pos < _tokens.Count && _tokens[_pos].Kind == 'w' && _tokens[_pos].Text.Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                _pos++;
                return true;
            }
            return false;
        }

        private void Expect(char kind)
        {
            Token t = Next();
            if (t.Kind != kind)
                throw new FormatException($"'{kind}' expected instead of '{t.Text}'.");
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '.';
        }

        private static List<Token> Tokenize(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')' || c == ',')
                {
                    tokens.Add(new Token { Kind = c, Text = c.ToString() });
                    i++;
                }
                else if (c == '\'')
                {
                    var text = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length)
                            throw new FormatException("Unterminated quoted text.");
                        if (s[i] == '\\' && i + 1 < s.Length)
                            text.Append(s[++i]);
                        else if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                            text.Append(s[++i]);
                        else if (s[i] == '\'')
                            break;
                        else
                            text.Append(s[i]);
                    }
                    i++;
                    tokens.Add(new Token { Kind = 's', Text = text.ToString() });
                }
                else if ("=!<>".IndexOf(c) >= 0)
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : string.Empty;
                    string op = two == "!=" || two == "<>" || two == "<=" || two == ">=" ? two : c.ToString();
                    if (op == "!")
                        throw new FormatException("'!' must be followed by '='.");
                    tokens.Add(new Token { Kind = 'o', Text = op });
                    i += op.Length;
                }
                else if (IsWordChar(c) || c == '-')
                {
                    int start = i++;
                    while (i < s.Length && IsWordChar(s[i]))
                        i++;
                    tokens.Add(new Token { Kind = 'w', Text = s.Substring(start, i - start) });
                }
                else
                {
                    throw new FormatException($"Unexpected character '{c}'.");
                }
            }
            return tokens;
        }
    }
}
