using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// Turns an experiment selection such as "10:32", "10:2:32" or "10,12,14" into a sorted array of
/// distinct positive experiment numbers, at least three long.
/// </summary>
public static class ExperimentExpression
{
    // Bounds the i64 range-expansion loop so a small escaped expression like
    // `1:999999999999` cannot stall or exhaust memory while it is still parsed.
    // / El límite acota la expansión de la expresión `start:end[:step]` para
    // / evitar bucles desproporcionados con expresiones pequeñas escapadas.
    public const int MaximumExpandedTerms = 1_000_000;

    public static int[] Parse(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new FormatException("Indique los experimentos, por ejemplo 10:32 o 10,12,14.");
        }

        var selected = new SortedSet<int>();
        long expandedCount = 0;

        // Walk the expression in place with IndexOf instead of Split so the
        // total work stays bounded by expression.Length + expandedCount <=
        // expression.Length + MaximumExpandedTerms; SortedSet insertion stays
        // O(log n) per term, so neither the per-term tokens nor Distinct+Sort
        // extra passes add latent quadratic work.
        // / Recorre la expresión con IndexOf en lugar de Split para acotar el
        // / trabajo total y conservar O(log n) por término en SortedSet sin
        // / añadir pasadas cuadráticas latentes.
        for (var pos = 0; pos < expression.Length;)
        {
            var comma = expression.IndexOf(',', pos);
            var end = comma < 0 ? expression.Length : comma;
            var token = expression[pos..end].Trim();
            pos = comma < 0 ? expression.Length : comma + 1;

            if (token.Length == 0)
            {
                continue;
            }

            if (token.Contains(':'))
            {
                // The limit of 4 keeps a fourth part intact so "1:2:3:4" yields four parts and is
                // rejected rather than silently merged into the last one.
                var parts = token.Split(':', 4, StringSplitOptions.TrimEntries);
                if (parts.Length is < 2 or > 3)
                {
                    throw new FormatException($"Rango de experimentos no válido: {token}");
                }

                var start = ParsePositive(parts[0]);
                var step = parts.Length == 3 ? ParsePositive(parts[1]) : 1;
                // The last part is always the end, so "10:2:20" reads as start 10, step 2, end 20.
                var end_ = ParsePositive(parts[^1]);
                if (end_ < start)
                {
                    throw new FormatException($"El final del rango debe ser mayor que el inicio: {token}");
                }

                // Counted in long so a span near int.MaxValue cannot overflow; "10:2:20" gives 1 +
                // 10/2 = 6 terms.
                var rangeCount = 1 + ((long)end_ - start) / step;
                expandedCount += rangeCount;
                // Checked before the loop runs, so an oversized range throws without adding a
                // single term.
                RequireBoundedExpansion(expandedCount);

                // The loop variable is long because adding the step to an int near int.MaxValue
                // would wrap and never exceed the end.
                for (var value = (long)start; value <= end_; value += step)
                {
                    selected.Add((int)value);
                }
            }
            else
            {
                // Single numbers count toward the same limit, so long comma lists are bounded too.
                RequireBoundedExpansion(++expandedCount);
                selected.Add(ParsePositive(token));
            }
        }

        // Duplicates collapse in the set, so "5,5,5" fails here even though it names three terms.
        if (selected.Count < 3)
        {
            throw new FormatException("Se necesitan al menos tres experimentos para ajustar una atenuación.");
        }

        return selected.ToArray();
    }

    private static void RequireBoundedExpansion(long count)
    {
        if (count > MaximumExpandedTerms)
        {
            throw new FormatException(
                $"La expresión supera el límite de {MaximumExpandedTerms} términos expandidos; divida la selección de experimentos antes de continuar. / " +
                $"The expression exceeds {MaximumExpandedTerms} expanded terms; split the experiment selection before continuing.");
        }
    }

    private static int ParsePositive(string value)
    {
        // Zero and negatives are rejected; invariant culture keeps the parse independent of the
        // machine locale.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
        {
            throw new FormatException($"Número de experimento no válido: {value}");
        }

        return parsed;
    }
}
