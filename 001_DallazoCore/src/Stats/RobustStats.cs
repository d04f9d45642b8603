using System;
using System.Collections.Generic;

namespace Dallazo.Core.Stats;

/// <summary>
/// Голые robust-статистики: медиана, MAD, trimmed mean, Theil-Sen и т.п.
/// Чистые вычисления без побочных эффектов.
/// </summary>
public static class RobustStats
{
    // 1 / Φ⁻¹(0.75) — множитель, делающий MAD сопоставимым со стандартным
    // отклонением на нормальной выборке.
    public const double MadScale = 1.4826;

    #region Базовые робастные статистики

    public static double Median(IReadOnlyList<double> values)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        // Sort a copy so the caller's list is never reordered.
        var copy = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            copy[i] = values[i];
        }

        Array.Sort(copy);

        var mid = copy.Length / 2;
        // An even count averages the two middle values, so [1,2,3,4] gives 2.5.
        return copy.Length % 2 == 1 ? copy[mid] : (copy[mid - 1] + copy[mid]) * 0.5;
    }

    public static double Mad(IReadOnlyList<double> values)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        var median = Median(values);

        var deviations = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            deviations[i] = Math.Abs(values[i] - median);
        }

        // For [1,2,3,4,100] the median is 3 and the deviations are [2,1,0,1,97]. Their median is
        // 1, so the result is 1.4826; the outlier 100 barely matters.
        var mad = Median(deviations);
        return MadScale * mad;
    }

    public static double TrimmedMean(IReadOnlyList<double> values, double trimFraction = 0.1)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        // A zero or negative fraction means no trimming, so the result is the plain arithmetic
        // mean.
        if (trimFraction <= 0)
        {
            double sum = 0;
            for (var i = 0; i < values.Count; i++)
            {
                sum += values[i];
            }

            return sum / values.Count;
        }

        // At 0.5 or more nothing would be left between the trimmed ends, so the median is the
        // limiting case.
        if (trimFraction >= 0.5)
        {
            return Median(values);
        }

        var copy = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            copy[i] = values[i];
        }

        Array.Sort(copy);

        // Floor trims the same count from each end. For n=10 and 0.1 this drops one value per side
        // and averages 8.
        var trim = (int)Math.Floor(copy.Length * trimFraction);
        var from = trim;
        var to = copy.Length - trim;

        if (to <= from)
        {
            // Чересчур агрессивный trim — возвращаемся к медиане.
            return Median(values);
        }

        double acc = 0;
        for (var i = from; i < to; i++)
        {
            acc += copy[i];
        }

        return acc / (to - from);
    }

    /// <summary>
    /// Робастный z-score: (value − median) / MAD.
    /// Возвращает 0, если MAD = 0 — нет дисперсии для нормировки.
    /// </summary>
    public static double RobustZScore(double value, IReadOnlyList<double> baseline)
    {
        if (baseline is null || baseline.Count == 0)
        {
            return 0;
        }

        var med = Median(baseline);
        var mad = Mad(baseline);

        // MAD is 0 whenever more than half the baseline equals the median, for example a mostly
        // constant series. Dividing by it would give infinity.
        if (mad <= 0)
        {
            return 0;
        }

        return (value - med) / mad;
    }

    #endregion

    #region Theil-Sen регрессия

    /// <summary>
    /// Theil-Sen slope/intercept — устойчивая регрессия, защищённая
    /// от 29% выбросов. Возвращает (slope, intercept).
    /// </summary>
    public static (double Slope, double Intercept) TheilSen(IReadOnlyList<double> values)
    {
        if (values is null || values.Count == 0)
        {
            return (0, 0);
        }

        if (values.Count == 1)
        {
            // Одиночное наблюдение: трендовой информации нет, единственное
            // допустимое поведение — возвращаем slope=0 и intercept=values[0].
            return (0, values[0]);
        }

        // Slopes всех пар индексов — O(n²). Для типичных окон сканеров
        // (n в пределах десятков-сотен) это приемлемо.
        var slopes = new List<double>(values.Count * (values.Count - 1) / 2);
        for (var i = 0; i < values.Count; i++)
        {
            for (var j = i + 1; j < values.Count; j++)
            {
                // The x coordinate is the list index, so samples are treated as equally spaced in
                // time.
                var dx = j - i;
                slopes.Add((values[j] - values[i]) / dx);
            }
        }

        var slope = Median(slopes);

        // Intercept рассчитываем через медиану оттянутых значений.
        var intercepts = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            // The intercept is the fitted value at index 0, consistent with the index-based x used
            // for the slopes.
            intercepts[i] = values[i] - slope * i;
        }

        // The median of the residual-shifted values keeps the intercept robust in the same way as
        // the slope.
        var intercept = Median(intercepts);

        return (slope, intercept);
    }

    #endregion

    #region Взвешенные статистики

    /// <summary>
    /// Взвешенная медиана.
    /// Правило: пары сортируются по возрастанию значения; возвращается первое
    /// значение, на котором cumulativeWeight превышает половину суммарного веса.
    /// Если cumulativeWeight ровно равен половине (с точностью 1e-9), возвращается
    /// среднее текущего и следующего значения.
    /// <para>
    /// Для <c>values=[0,1,2], weights=[1,1,1]</c> возвращается <c>1</c>:
    /// cumulativeWeight после первого элемента = 1 &lt; 1.5, после второго = 2 &gt; 1.5.
    /// Для <c>values=[0,1,2], weights=[3,0,3]</c> cumulativeWeight после первого
    /// элемента = 3 = half, поэтому результат = (0 + 1) / 2 = 0.5, тогда как
    /// WeightedMean = (0*3+1*0+2*3)/6 = 1.0 — расходятся. Выбирать метод по задаче.
    /// </para>
    /// </summary>
    public static double WeightedMedian(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        if (weights is null || weights.Count != values.Count)
        {
            return 0;
        }

        // Упаковываем пары (value, weight) и сортируем по значению.
        // Отрицательные веса нормализуем в 0.
        var pairs = new (double Value, double Weight)[values.Count];
        var total = 0.0;
        for (var i = 0; i < values.Count; i++)
        {
            // Negative weights count as 0, both in the total and in the running cumulative sum.
            var w = weights[i] < 0 ? 0 : weights[i];
            pairs[i] = (values[i], w);
            total += w;
        }

        // With no positive weight there is nothing to weight by, so use the unweighted median.
        if (total <= 0)
        {
            return Median(values);
        }

        // Sorting by value only is enough, because equal values give the same result whichever
        // comes first.
        Array.Sort(pairs, (a, b) => a.Value.CompareTo(b.Value));

        var half = total * 0.5;
        var cumulative = 0.0;
        for (var i = 0; i < pairs.Length; i++)
        {
            cumulative += pairs[i].Weight;
            // Ровно на половине суммарного веса — усредняем текущее и следующее
            // значение; иначе возвращаем первое значение, на котором
            // cumulative превысил половину.
            if (Math.Abs(cumulative - half) <= 1e-9 && i + 1 < pairs.Length)
            {
                    // When cumulative weight lands exactly on half, average this value with the
                    // next one. For values [0,1,2] with weights [3,0,3], that gives (0+1)/2 = 0.5.
                    // The next value can carry zero weight and still be averaged in.
                    return (pairs[i].Value + pairs[i + 1].Value) * 0.5;
            }

            if (cumulative > half)
            {
                return pairs[i].Value;
            }
        }

        // This is reached only when cumulative weight never exceeds half. That happens when the
        // tie falls on the last element or when floating-point rounding leaves the sum just under
        // half.
        return pairs[pairs.Length - 1].Value;
    }

    public static double WeightedMad(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        if (values is null || values.Count == 0 || weights is null || weights.Count != values.Count)
        {
            return 0;
        }

        // The deviations are measured from the weighted centre and reuse the same weights, so
        // heavily weighted points dominate the spread as well.
        var median = WeightedMedian(values, weights);

        // Абсолютные отклонения от взвешенной медианы, затем взвешенная
        // медиана от них и умножение на MadScale — тот же масштабный
        // коэффициент, что и в невзвешенном MAD.
        var deviations = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            deviations[i] = Math.Abs(values[i] - median);
        }

        return MadScale * WeightedMedian(deviations, weights);
    }

    public static (double Slope, double Intercept) WeightedTheilSen(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        if (values is null || values.Count == 0 || weights is null || weights.Count != values.Count)
        {
            return (0, 0);
        }

        if (values.Count == 1)
        {
            return (0, values[0]);
        }

        // Pair-slopes: (v[j] - v[i]) / (j - i) для i<j — тот же формат,
        // что и в невзвешенном Theil-Sen. Для каждого pair-slope вес
        // = sqrt(w[i]*w[j]) — геометрическое среднее двух поддержавших наблюдений.
        var n = values.Count;
        var slopes = new List<double>(n * (n - 1) / 2);
        var slopeWeights = new List<double>(n * (n - 1) / 2);

        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                var dx = j - i;
                slopes.Add((values[j] - values[i]) / dx);

                var wi = weights[i] < 0 ? 0 : weights[i];
                var wj = weights[j] < 0 ? 0 : weights[j];
                // Negative weights clamp to 0 here as well, so any pair that includes a
                // zero-weight point gets slope weight 0 and does not influence the median.
                slopeWeights.Add(Math.Sqrt(wi * wj));
            }
        }

        // If every pair weight is 0, WeightedMedian falls back to the plain median of the slopes.
        var slope = WeightedMedian(slopes, slopeWeights);

        // Intercept: вычитаем slope*i из значений, затем взвешенная медиана.
        var intercepts = new double[n];
        for (var i = 0; i < n; i++)
        {
            intercepts[i] = values[i] - slope * i;
        }

        // Uses the raw weights because WeightedMedian clamps negative weights itself.
        var intercept = WeightedMedian(intercepts, weights);
        return (slope, intercept);
    }

    #endregion

    #region Перцентили

    public static double Percentile(IReadOnlyList<double> values, double p)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        if (p <= 0)
        {
            // A linear scan is enough for the extremes, so no sort or copy is needed.
            double min = values[0];
            for (var i = 1; i < values.Count; i++)
            {
                if (values[i] < min) min = values[i];
            }
            return min;
        }

        if (p >= 1)
        {
            double max = values[0];
            for (var i = 1; i < values.Count; i++)
            {
                if (values[i] > max) max = values[i];
            }
            return max;
        }

        var copy = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            copy[i] = values[i];
        }

        Array.Sort(copy);

        // p is a fraction in (0,1), not a percent. With 5 sorted values and p=0.3, index = 1.2, so
        // the result is copy[1] + 0.2*(copy[2]-copy[1]).
        var index = p * (copy.Length - 1);
        var lo = (int)Math.Floor(index);
        var hi = (int)Math.Ceiling(index);

        // An integral index lands exactly on an element, so no interpolation is needed.
        if (lo == hi)
        {
            return copy[lo];
        }

        var frac = index - lo;
        return copy[lo] + (copy[hi] - copy[lo]) * frac;
    }

    #endregion
}
