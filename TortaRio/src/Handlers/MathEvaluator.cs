/*
 * Evaluates a typed arithmetic expression to a double by recursive descent. Evaluate normalizes
 * the text and passes it to a new Evaluator for each call. The Evaluator's methods share one
 * cursor and each moves it past what it reads. Precedence comes from the call chain: ParseExpr
 * handles + and -, ParseTerm handles *, / and %, ParsePower handles ^, ParseUnary handles a
 * leading sign, and ParsePrimary reads numbers, parentheses, constants and functions. Failures are
 * thrown as InvalidOperationException with a message shown to the user.
 */
using System.Globalization;

namespace TortaRio.Handlers;

/// <summary>재귀 하강 파서 기반 수식 계산기.</summary>
internal static class MathEvaluator
{
    public static double Evaluate(string expr)
    {
        // Spaces are removed, the multiplication and division signs and the full-width comma
        // become ASCII, and the text is lowercased, so "2 × PI" becomes "2*pi".
        var p = new Evaluator(expr.Replace(" ", "").Replace("×", "*").Replace("÷", "/").Replace("，", ",").ToLowerInvariant());
        return p.Parse();
    }

    private class Evaluator(string s)
    {
        private readonly string _s = s;
        /// <summary>
        /// Shared by every Parse method; each returns with it just past the text it used.
        /// </summary>
        private int _i; // 현재 위치

        /// <summary>
        /// Anything left after a full expression is an error, so "2)" throws on ')'.
        /// </summary>
        public double Parse() { var v = ParseExpr(); if (_i < _s.Length) throw new InvalidOperationException($"예기치 않은 문자: '{_s[_i]}'"); return v; }

        // expr = term (+ | - term)*
        private double ParseExpr()
        {
            var v = ParseTerm();
            while (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-'))
            {
                var op = _s[_i++];
                var r = ParseTerm();
                v = op == '+' ? v + r : v - r;
            }
            return v;
        }

        // term = power (* | / | % power)*
        private double ParseTerm()
        {
            var v = ParsePower();
            while (_i < _s.Length && (_s[_i] == '*' || _s[_i] == '/' || _s[_i] == '%'))
            {
                var op = _s[_i++];
                var r = ParsePower();
                v = op switch { '*' => v * r, '/' => v / r, _ => v % r };
            }
            return v;
        }

        // power = unary (^ power)?
        private double ParsePower()
        {
            var v = ParseUnary();
            // The exponent is itself a power, so "2^3^2" gives 2^9 and "2^-3" gives 0.125.
            if (_i < _s.Length && _s[_i] == '^') { _i++; var r = ParsePower(); return Math.Pow(v, r); }
            return v;
        }

        // unary = -primary | primary
        private double ParseUnary()
        {
            if (_i < _s.Length && _s[_i] == '-') { _i++; return -ParsePrimary(); }
            if (_i < _s.Length && _s[_i] == '+') { _i++; return ParsePrimary(); }
            return ParsePrimary();
        }

        // primary = number | (expr) | identifier | identifier(expr [, expr])
        private double ParsePrimary()
        {
            if (_i >= _s.Length) throw new InvalidOperationException("수식이 불완전합니다.");

            // 16진수 (0x...)
            if (_i + 1 < _s.Length && _s[_i] == '0' && _s[_i + 1] == 'x')
            {
                _i += 2;
                var hex = _i;
                while (_i < _s.Length && "0123456789abcdef".Contains(_s[_i])) _i++;
                return Convert.ToInt64(_s[hex.._i], 16);
            }

            // 숫자
            if (char.IsDigit(_s[_i]) || _s[_i] == '.')
            {
                var start = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                // 지수(e)
                if (_i < _s.Length && _s[_i] == 'e') { _i++; if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++; while (_i < _s.Length && char.IsDigit(_s[_i])) _i++; }
                return double.Parse(_s[start.._i], NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            // 괄호
            if (_s[_i] == '(')
            {
                _i++;
                var v = ParseExpr();
                if (_i < _s.Length && _s[_i] == ')') _i++;
                return v;
            }

            // 식별자 또는 함수
            if (char.IsLetter(_s[_i]))
            {
                var start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                var name = _s[start.._i];

                // 상수
                if (name == "pi") return Math.PI;
                if (name == "e") return Math.E;
                if (name == "inf") return double.PositiveInfinity;

                // 함수 호출: name(arg1[, arg2])
                if (_i < _s.Length && _s[_i] == '(')
                {
                    _i++;
                    var a1 = ParseExpr();
                    double? a2 = null;
                    if (_i < _s.Length && _s[_i] == ',') { _i++; a2 = ParseExpr(); }
                    if (_i < _s.Length && _s[_i] == ')') _i++;

                    return name switch
                    {
                        "sqrt" => Math.Sqrt(a1),
                        "abs" => Math.Abs(a1),
                        "ceil" => Math.Ceiling(a1),
                        "floor" => Math.Floor(a1),
                        "round" => a2.HasValue ? Math.Round(a1, (int)a2.Value) : Math.Round(a1),
                        "sin" => Math.Sin(a1 * Math.PI / 180),
                        "cos" => Math.Cos(a1 * Math.PI / 180),
                        "tan" => Math.Tan(a1 * Math.PI / 180),
                        "asin" => Math.Asin(a1) * 180 / Math.PI,
                        "acos" => Math.Acos(a1) * 180 / Math.PI,
                        "atan" => Math.Atan(a1) * 180 / Math.PI,
                        "log" => a2.HasValue ? Math.Log(a1, a2.Value) : Math.Log10(a1),
                        "log2" => Math.Log2(a1),
                        "ln" => Math.Log(a1),
                        "exp" => Math.Exp(a1),
                        "pow" => a2.HasValue ? Math.Pow(a1, a2.Value) : throw new InvalidOperationException("pow(x,y) 형식으로 사용하세요."),
                        "min" => a2.HasValue ? Math.Min(a1, a2.Value) : a1,
                        "max" => a2.HasValue ? Math.Max(a1, a2.Value) : a1,
                        _ => throw new InvalidOperationException($"알 수 없는 함수: {name}()"),
                    };
                }

                throw new InvalidOperationException($"알 수 없는 식별자: {name}");
            }

            throw new InvalidOperationException($"예기치 않은 문자: '{_s[_i]}'");
        }
    }
}
