using System;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public static class Helper
    {
        /// <summary>
        /// Computes the refraction vector for a given incoming direction and a refractive normal vector.
        /// </summary>
        /// <param name="direction">The incoming direction</param>
        /// <param name="normal">The refractive normal vector</param>
        /// <param name="n1">Refractive index of the source medium</param>
        /// <param name="n2">Refractive index of the destination medium</param>
        public static Vector3 RefractionVector(this Vector3 direction, Vector3 normal, double n1, double n2)
        {
            // When the direction points against the normal (dot product below zero), normal and
            // cosine are flipped, so the normal points along the direction and c1 is non-negative.
            double c1 = direction.DotProduct(normal);
            if (c1 < 0)
            {
                c1 = -c1;
                normal = -normal;
            }
            double eta = n1 / n2;
            // Under a negative square-root argument (total internal reflection) the result holds
            // NaN components; callers get no separate signal.
            return eta * direction + (System.Math.Sqrt(1 - eta * eta * (1 - c1 * c1)) - eta * c1) * normal;
        }

        /// <summary>
        /// Returns a reflected fraction in [0, 1]; 1.0 is returned when the index ratio exceeds 100
        /// or when g² is negative.
        /// </summary>
        public static double Fresnell(Vector3 direction, Vector3 normal, double n1, double n2)
        {
            const double a = 1.0;
            const double b = 1.0;
            // n is the ratio n2/n1, so swapping the media inverts it; e.g. n1 = 1, n2 = 1.5 gives
            // n = 1.5.
            double n = n2 / n1;

            if (n > 100)
                return 1.0;

            // The cosine's sign depends on the side hit; the formula takes its absolute value.
            double c1 = System.Math.Abs(direction.DotProduct(normal));
            double g = n * n - 1 + c1 * c1;

            if (g < 0)
                return 1.0;

            g = System.Math.Sqrt(g);
            double A = g - c1;
            double B = g + c1;
            double C = c1 * B - 1;
            double D = c1 * A + 1;


            double r1 = A / B;
            double r2 = C / D;

            r1 *= r1;
            r2 *= r2;

            // With a and b both 1.0 this is 0.5 * r1 * (1 + r2); the clamps below keep the result
            // within [0, 1].
            double J = 0.5 * r1 * (a + r2 * b);
            if (J < 0)
                return 0;
            if (J > 1)
                return 1.0;
            return J;
        }
    }
}
