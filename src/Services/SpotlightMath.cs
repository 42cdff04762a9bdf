/*
 * Evaluates a short arithmetic expression of numbers, + - * / and parentheses for the calculator
 * result. Input is checked against a fixed set of characters, split into tokens, then parsed by
 * recursive descent over one shared token position: ParseExpr handles + and -, ParseTerm handles *
 * and /, and ParseFactor handles signs, parentheses and numbers. Any parse error becomes a false
 * result.
 */
namespace WindowsDock.Services;

/// <summary>Minimalne bezpieczne liczby i operatory (+ - * /) bez eval.</summary>
internal static class SpotlightMath
{
    public static bool TryEvaluate(string input, out double value)
    {
        value = 0;
        var s = input.Trim();
        if (string.IsNullOrEmpty(s))
            return false;

        // Tabs and other whitespace fail here, even though the tokenizer would skip them.
        foreach (var ch in s)
        {
            if (char.IsDigit(ch))
                continue;
            if (ch is ' ' or '+' or '-' or '*' or '/' or '.' or '(' or ')')
                continue;
            return false;
        }

        try
        {
            var tokens = Tokenize(s);
            var pos = 0;
            value = ParseExpr(tokens, ref pos);
            // Succeeds only if every token was consumed: "2 3" parses 2, stops at position 1 of 2,
            // and returns false. Division by zero throws nothing in double arithmetic, so "1/0"
            // returns true with infinity.
            return pos >= tokens.Count;
        }
        catch
        {
            return false;
        }
    }

    private static List<string> Tokenize(string s)
    {
        var list = new List<string>();
        var i = 0;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i]))
            {
                i++;
                continue;
            }

            if (s[i] is '(' or ')' or '+' or '-' or '*' or '/')
            {
                list.Add(s[i].ToString());
                i++;
                continue;
            }

            if (char.IsDigit(s[i]) || s[i] == '.')
            {
                var start = i;
                // Digits and dots are taken greedily as one token, so "1.2.3" becomes a single
                // token that later fails to parse.
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    i++;
                list.Add(s[start..i]);
                continue;
            }

            throw new FormatException();
        }

        return list;
    }

    private static double ParseExpr(List<string> tokens, ref int p)
    {
        var left = ParseTerm(tokens, ref p);
        // Operators of equal rank fold left to right, so 8-3-2 gives 3; 2+3*4 gives 14 because
        // ParseTerm binds * first.
        while (p < tokens.Count && (tokens[p] == "+" || tokens[p] == "-"))
        {
            var op = tokens[p++];
            var right = ParseTerm(tokens, ref p);
            left = op == "+" ? left + right : left - right;
        }

        return left;
    }

    private static double ParseTerm(List<string> tokens, ref int p)
    {
        var left = ParseFactor(tokens, ref p);
        while (p < tokens.Count && (tokens[p] == "*" || tokens[p] == "/"))
        {
            var op = tokens[p++];
            var right = ParseFactor(tokens, ref p);
            left = op == "*" ? left * right : left / right;
        }

        return left;
    }

    private static double ParseFactor(List<string> tokens, ref int p)
    {
        if (p >= tokens.Count)
            throw new FormatException();

        if (tokens[p] == "(")
        {
            p++;
            var v = ParseExpr(tokens, ref p);
            if (p >= tokens.Count || tokens[p] != ")")
                throw new FormatException();
            p++;
            return v;
        }

        // Unary signs recurse, so "--5" is 5 and "-(2+1)" is -3.
        if (tokens[p] == "-")
        {
            p++;
            return -ParseFactor(tokens, ref p);
        }

        if (tokens[p] == "+")
        {
            p++;
            return ParseFactor(tokens, ref p);
        }

        if (double.TryParse(tokens[p], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            p++;
            return n;
        }

        throw new FormatException();
    }
}
