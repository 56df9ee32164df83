/*
 * Maps animation progress from 0 to 1 through a cubic-bezier curve whose ends are fixed at (0,0)
 * and (1,1). Evaluate inverts the x polynomial with SolveT and then reads y at the parameter it
 * finds.
 */
using System;

namespace NumbersGuy.Display
{
    /// <summary>
    /// A CSS-style cubic-bezier easing function (x1, y1, x2, y2) -> eased t.
    /// Built once as a static; Evaluate solves the x(t) curve via a few
    /// Newton steps, returning the eased y(t). Pure and allocation-free.
    /// </summary>
    internal sealed class CubicBezier
    {
        private readonly float _x1, _y1, _x2, _y2;

        public CubicBezier(float x1, float y1, float x2, float y2)
        {
            _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
        }

        public float Evaluate(float progress)
        {
            // Exact 0 and 1 at the ends, even for curves whose y overshoots in between.
            if (progress <= 0f) return 0f;
            if (progress >= 1f) return 1f;
            // Solve x(t) = progress, then read y at that t.
            float t = SolveT(progress);
            return Sample(_y1, _y2, t);
        }

        // Newton-Raphson for the bezier parameter t given target x, with a
        // bisection fallback when the slope goes flat or Newton does not settle.
        private float SolveT(float x)
        {
            // Initial guess: linear.
            float t = x;
            // At most six Newton steps; a slope under 0.00001 would make the step divide by almost
            // nothing, so the loop moves on to bisection.
            for (int i = 0; i < 6; i++)
            {
                float fx = Sample(_x1, _x2, t) - x;
                if (Math.Abs(fx) < 0.0001f) return t;
                float f2 = Slope(_x1, _x2, t);
                if (Math.Abs(f2) < 0.00001f) break;
                t -= fx / f2;
            }

            // Bisection fallback over [0,1].
            float lo = 0f;
            float hi = 1f;
            // Bisection restarts from t = x and relies on x(t) rising with t, which holds while x1
            // and x2 lie in [0, 1], as in every preset.
            t = x;
            for (int i = 0; i < 20; i++)
            {
                float xTest = Sample(_x1, _x2, t);
                if (Math.Abs(xTest - x) < 0.0001f) return t;
                if (xTest < x) lo = t; else hi = t;
                t = (lo + hi) * 0.5f;
            }
            return t;
        }

        // Bezier polynomial: B(t) = 3(1-t)^2 t p1 + 3(1-t) t^2 p2 + t^3.
        private static float Sample(float p1, float p2, float t)
        {
            float u = 1f - t;
            return 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t;
        }

        // Derivative of the bezier polynomial.
        private static float Slope(float p1, float p2, float t)
        {
            float u = 1f - t;
            return 3f * u * u * p1 + 6f * u * t * (p2 - p1) + 3f * t * t * (1f - p2);
        }

        /// <summary>
        /// A y1 above 1 lets the value pass 1 before settling back at 1.
        /// </summary>
        public static readonly CubicBezier Pop    = new CubicBezier(0.2f, 1.5f, 0.4f, 1f);  // overshoot
        public static readonly CubicBezier Punch  = new CubicBezier(0.2f, 1.6f, 0.4f, 1f);  // bigger overshoot, emphasized hits
        public static readonly CubicBezier Slide  = new CubicBezier(0.3f, 0.9f, 0.4f, 1f);  // glide into rest, no overshoot
        public static readonly CubicBezier EaseOut = new CubicBezier(0f, 0f, 0.58f, 1f);
        public static readonly CubicBezier EaseIn  = new CubicBezier(0.42f, 0f, 1f, 1f);
        /// <summary>
        /// Its x and y control values match, so y(t) equals x(t) and Evaluate returns the progress
        /// itself, within solver tolerance.
        /// </summary>
        public static readonly CubicBezier Linear  = new CubicBezier(0f, 0f, 1f, 1f);
    }
}
