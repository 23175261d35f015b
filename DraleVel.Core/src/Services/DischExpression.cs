/*
 * Evaluates integer constant expressions by recursive descent: TryEvaluate hands the text to a
 * Parser whose methods share one position cursor, with expressions made of terms joined by + or -,
 * terms made of factors joined by * or /, and factors being unary minus, a parenthesised
 * expression or a literal token. Any failure makes TryEvaluate report false with a value of 0.
 */
namespace DraleVel.Services;

/// <summary>
/// Evaluates a constant-expression grammar (<c>*, /, +, -, parentheses, unary minus</c>) over
/// <see cref="DischLiteral"/>'s own value syntax - every operand here is a bare
/// <see cref="DischLiteral"/> value.
/// </summary>
public static class DischExpression
{
    /// <returns>Whether <paramref name="text"/> is a fully-consumed constant expression.</returns>
    public static bool TryEvaluate(string text, out int value)
    {
        var parser = new Parser(text);
        // AtEnd rejects trailing text, so "1 2" fails even though "1" parses.
        if (parser.TryParseExpression(out value) && parser.AtEnd)
            return true;

        value = 0;
        return false;
    }

    private sealed class Parser(string text)
    {
        private int _pos = 0;

        public bool AtEnd { get { SkipWhitespace(); return _pos == text.Length; } }

        public bool TryParseExpression(out int value)
        {
            if (!TryParseTerm(out value)) return false;

            // Loops left to right, so "10-2-3" gives 5, not 11.
            while (TryConsume('+', '-', out char op))
            {
                if (!TryParseTerm(out int rhs)) return false;
                value = op == '+' ? value + rhs : value - rhs;
            }

            return true;
        }

        private bool TryParseTerm(out int value)
        {
            if (!TryParseFactor(out value)) return false;

            while (TryConsume('*', '/', out char op))
            {
                if (!TryParseFactor(out int rhs)) return false;
                // Division by zero fails instead of throwing; other division truncates toward
                // zero, so 7/2 is 3.
                if (op == '/')
                {
                    if (rhs == 0) return false;
                    value /= rhs;
                }
                else value *= rhs;
            }

            return true;
        }

        private bool TryParseFactor(out int value)
        {
            value = 0;
            SkipWhitespace();
            if (_pos >= text.Length) return false;

            // Recurses, so "--5" is 5 and "-(2+3)" is -5.
            if (text[_pos] == '-')
            {
                _pos++;
                if (!TryParseFactor(out int negated)) return false;
                value = -negated;
                return true;
            }

            if (text[_pos] == '(')
            {
                _pos++;
                // Consuming ')' as both choices makes the closing parenthesis mandatory.
                return TryParseExpression(out value) && TryConsume(')', ')', out _);
            }

            // Scans an optional '$' or '%' then ASCII letters and digits, e.g. "$1A"; '<', '>' and
            // '^' are not scanned, so those operators fail here.
            int start = _pos;
            if (text[_pos] is '$' or '%') _pos++;
            while (_pos < text.Length && char.IsAsciiLetterOrDigit(text[_pos])) _pos++;
            if (_pos <= start) return false;

            return DischLiteral.TryParse(text[start.._pos], out value);
        }

        private bool TryConsume(char a, char b, out char consumed)
        {
            SkipWhitespace();
            if (_pos < text.Length && (text[_pos] == a || text[_pos] == b))
            {
                consumed = text[_pos++];
                return true;
            }

            consumed = '\0';
            return false;
        }

        private void SkipWhitespace()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++;
        }
    }
}
