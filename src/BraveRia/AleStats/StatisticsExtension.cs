using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveRia.AleStats
{
    public static class StatisticsExtension
    {
        /// <summary>
        /// Least-squares line through the values taken at x = 0, xStep, 2·xStep, ...
        /// </summary>
        /// <returns>The slope per x unit; intercept is the line's value at x = 0.</returns>
        public static double TrendLine<T>(this IEnumerable<T> source, Func<T, double> y, out double intercept, double xStep) =>
            source.Select((item, i) => new Tuple<double, double>(i * xStep, y(item))).TrendLine(xy => xy, out intercept);

        /// <summary>
        /// Least-squares line through the (x, y) points.
        /// </summary>
        /// <returns>The slope per x unit; intercept is the line's value at x = 0.</returns>
        public static double TrendLine<T>(this IEnumerable<T> source, Func<T, Tuple<double, double>> xy, out double intercept)
        {
            double n = 0, sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            foreach (var item in source)
            {
                var (x, y) = xy(item);
                n++;
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
            }
            double slope = (n * sumXY - sumX * sumY) / (n * sumXX - sumX * sumX);
            intercept = (sumY - slope * sumX) / n;
            return slope;
        }

        /// <summary>
        /// Mean of values on the cycle [min, max), where max meets min again: 350° and 10° average to 0°.
        /// </summary>
        public static double AverageCyclic(this IEnumerable<double> values, double min, double max)
        {
            double range = max - min, sin = 0, cos = 0;
            foreach (var value in values)
            {
                double angle = (value - min) / range * 2 * Math.PI;
                sin += Math.Sin(angle);
                cos += Math.Cos(angle);
            }
            double mean = Math.Atan2(sin, cos) / (2 * Math.PI);
            return min + (mean < 0 ? mean + 1 : mean) * range;
        }
    }
}
