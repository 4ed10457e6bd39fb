/*
 * Evaluates an arithmetic expression string to a double with a recursive-descent parser. Evaluate
 * normalizes the text, then a fresh Evaluator walks it with a single shared cursor. Each parse
 * method handles one precedence level and calls the next tighter one: sums, then products and
 * remainders, then powers, then signs, then numbers, parentheses, constants and function calls.
 * Any malformed input surfaces as an exception for the caller to show.
 */
using System.Globalization;

namespace TortaRio.Handlers;

/// <summary>
/// 순수 C# 수식 파서 / 평가기 (재귀 하강 파서).
/// 지원: + - * / % ^(거듭제곱) () sin/cos/tan/asin/acos/atan log/log2/ln/exp/pow/min/max/sqrt/abs/ceil/floor/round pi e inf 0x10
/// </summary>
internal static class MathEvaluator
{
    /// <summary>
    /// Example: "2 × 3 + 1" becomes "2*3+1" and evaluates to 7.
    /// </summary>
    public static double Evaluate(string expr)
    {
        // Removing every space means the parser never has to skip whitespace, and lowercasing lets
        // "PI" or "Sqrt" match the lowercase names below.
        var sanitized = expr
            .Replace(" ", "")
            .Replace("×", "*").Replace("÷", "/").Replace("，", ",")
            .ToLowerInvariant();

        // A new Evaluator is built per call because its cursor is mutable state.
        var parser = new Evaluator(sanitized);
        return parser.Parse();
    }

    // ── 재귀 하강 파서 ───────────────────────────────────

    private class Evaluator
    {
        /// <summary>
        /// The normalized expression; it is read only through _i.
        /// </summary>
        private readonly string _s;
        /// <summary>
        /// Cursor into _s shared by every parse method; each method consumes what it recognizes and
        /// leaves _i on the first character it did not use.
        /// </summary>
        private int _i;

        public Evaluator(string s) { _s = s; _i = 0; }

        public double Parse()
        {
            var r = ParseExpr();
            // Leftover characters mean the expression stopped parsing early, e.g. "2)3" stops at
            // ')' and throws here.
            if (_i < _s.Length) throw new InvalidOperationException($"예기치 않은 문자: '{_s[_i]}'");
            return r;
        }

        /// <summary>
        /// Loosest level: chains of + and - are folded left to right, so "8-3-2" is (8-3)-2 = 3.
        /// </summary>
        private double ParseExpr()
        {
            var left = ParseTerm();
            while (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-'))
            {
                var op = _s[_i++]; var right = ParseTerm();
                left = op == '+' ? left + right : left - right;
            }
            return left;
        }

        /// <summary>
        /// Left-associative like ParseExpr; % is the .NET floating remainder, which keeps the
        /// dividend's sign, so "-7%3" is -1.
        /// </summary>
        private double ParseTerm()
        {
            var left = ParsePower();
            while (_i < _s.Length && (_s[_i] == '*' || _s[_i] == '/' || _s[_i] == '%'))
            {
                var op = _s[_i++]; var right = ParsePower();
                left = op == '/' ? left / right
                     : op == '*' ? left * right
                     : left % right;
            }
            return left;
        }

        /// <summary>
        /// Recursing on the right side makes ^ right-associative: "2^3^2" is 2^(3^2) = 512, not 64.
        /// </summary>
        private double ParsePower()
        {
            var baseVal = ParseUnary();
            if (_i < _s.Length && _s[_i] == '^')
            {
                _i++;
                var exp = ParsePower();
                return Math.Pow(baseVal, exp);
            }
            return baseVal;
        }

        /// <summary>
        /// A single leading sign applied to the primary that follows it.
        /// </summary>
        private double ParseUnary()
        {
            if (_i < _s.Length && _s[_i] == '-')
            {
                _i++;
                var val = ParsePrimary();
                return -val;
            }
            if (_i < _s.Length && _s[_i] == '+')
            {
                _i++;
                return ParsePrimary();
            }
            return ParsePrimary();
        }

        /// <summary>
        /// Tightest level; the hex check comes before the digit check so that "0x1f" is not read as
        /// the number 0 followed by an unexpected 'x'.
        /// </summary>
        private double ParsePrimary()
        {
            // Reached when an operator or comma ends the input, e.g. "3+".
            if (_i >= _s.Length) throw new InvalidOperationException("수식이 불완전합니다.");

            // 0x hex
            if (_i + 1 < _s.Length && _s[_i] == '0' && _s[_i + 1] == 'x')
            {
                // Skips "0x"; only lowercase hex digits are scanned, which the lowercasing in
                // Evaluate ensures.
                _i += 2;
                int start = _i;
                while (_i < _s.Length && "0123456789abcdef".Contains(_s[_i])) _i++;
                // Example: "0xff" yields 255.
                return Convert.ToInt64(_s[start.._i], 16);
            }

            // 숫자 리터럴
            if (char.IsDigit(_s[_i]) || _s[_i] == '.')
            {
                // Digits and dots are scanned together, so a literal with two dots is left for
                // double.Parse to reject with an exception.
                int start = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                // 지수부
                if (_i < _s.Length && _s[_i] == 'e')
                {
                    // An 'e' right after digits is an exponent, so "1e3" is 1000 while a lone "e"
                    // is the constant.
                    _i++;
                    if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                }
                // The invariant culture keeps '.' as the decimal separator whatever the system
                // locale is.
                return double.Parse(_s[start.._i], NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            // 괄호 표현식
            if (_s[_i] == '(')
            {
                // The inner ParseExpr restarts at the loosest level, which is how parentheses
                // override precedence: "(1+2)*3" is 9.
                _i++;
                var val = ParseExpr();
                if (_i < _s.Length && _s[_i] == ')') _i++;
                return val;
            }

            // 상수 / 함수
            if (char.IsLetter(_s[_i]))
            {
                // The whole run of letters, digits and underscores is taken before matching, so
                // "exp" is never mistaken for the constant "e".
                int start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                var name = _s[start.._i];

                // 상수
                if (name == "pi") return Math.PI;
                if (name == "e") return Math.E;
                if (name == "inf") return double.PositiveInfinity;

                // 함수 호출: name(arg1[,arg2])
                if (_i < _s.Length && _s[_i] == '(')
                {
                    // One or two arguments are parsed, each a full expression; a second comma is
                    // left unconsumed and later fails in Parse.
                    _i++;
                    var arg1 = ParseExpr();
                    double? arg2 = null;
                    if (_i < _s.Length && _s[_i] == ',')
                    {
                        _i++;
                        arg2 = ParseExpr();
                    }
                    if (_i < _s.Length && _s[_i] == ')') _i++;

                    // Trigonometric functions use degrees: sin(90) is 1 and atan(1) is 45.
                    // round(3.14159,2) is 3.14, and one-argument round uses .NET's default to-even
                    // rule, so round(2.5) is 2. log with a second argument is the log to that
                    // base, otherwise base 10.
                    return name switch
                    {
                        "sqrt" => Math.Sqrt(arg1),
                        "abs" => Math.Abs(arg1),
                        "ceil" => Math.Ceiling(arg1),
                        "floor" => Math.Floor(arg1),
                        "round" => arg2.HasValue ? Math.Round(arg1, (int)arg2.Value) : Math.Round(arg1),
                        "sin" => Math.Sin(arg1 * Math.PI / 180),
                        "cos" => Math.Cos(arg1 * Math.PI / 180),
                        "tan" => Math.Tan(arg1 * Math.PI / 180),
                        "asin" => Math.Asin(arg1) * 180 / Math.PI,
                        "acos" => Math.Acos(arg1) * 180 / Math.PI,
                        "atan" => Math.Atan(arg1) * 180 / Math.PI,
                        "log" => arg2.HasValue ? Math.Log(arg1, arg2.Value) : Math.Log10(arg1),
                        "log2" => Math.Log2(arg1),
                        "ln" => Math.Log(arg1),
                        "exp" => Math.Exp(arg1),
                        "pow" => arg2.HasValue ? Math.Pow(arg1, arg2.Value) : throw new InvalidOperationException("pow(x,y) 형식으로 사용하세요."),
                        "min" => arg2.HasValue ? Math.Min(arg1, arg2.Value) : arg1,
                        "max" => arg2.HasValue ? Math.Max(arg1, arg2.Value) : arg1,
                        _ => throw new InvalidOperationException($"알 수 없는 함수: {name}()"),
                    };
                }

                // A name that is not a constant and not followed by '(' is rejected, e.g.
                // "sqrt16".
                throw new InvalidOperationException($"알 수 없는 식별자: {name}");
            }

            // Any other character, such as '*' at the start or a stray ',', ends up here.
            throw new InvalidOperationException($"예기치 않은 문자: '{_s[_i]}'");
        }
    }
}
