// Stands in for the LorsaRa framework, which is not available: holds only what LorsaRa.Lighting calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Math
{
    /// <summary>
    /// Angle constants in radians.
    /// </summary>
    public static class AngleHelper
    {
        public const double PI = System.Math.PI;
        public const double PITwo = 2.0 * System.Math.PI;
    }
}

namespace LorsaRa.Math.Functions
{
    /// <summary>
    /// A function of two arguments.
    /// </summary>
    public interface IFunction2<TIn, TOut>
    {
        TOut Evaluate(TIn x1, TIn x2);
    }
}

namespace LorsaRa.Math.LinearAlgebra
{
    /// <summary>
    /// A vector of three components with value equality (exact per component).
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public double X1;
        public double X2;
        public double X3;

        public Vector3(double x1, double x2, double x3)
        {
            X1 = x1;
            X2 = x2;
            X3 = x3;
        }

        public static Vector3 Zero { get { return new Vector3(); } }
        public static Vector3 E1 { get { return new Vector3(1, 0, 0); } }
        public static Vector3 E3 { get { return new Vector3(0, 0, 1); } }

        public double this[int index]
        {
            get { return index == 0 ? X1 : index == 1 ? X2 : index == 2 ? X3 : throw new ArgumentOutOfRangeException("index"); }
            set
            {
                switch (index)
                {
                    case 0: X1 = value; break;
                    case 1: X2 = value; break;
                    case 2: X3 = value; break;
                    default: throw new ArgumentOutOfRangeException("index");
                }
            }
        }

        public bool IsZero { get { return X1 == 0 && X2 == 0 && X3 == 0; } }

        public double NormSquared { get { return DotProduct(this); } }

        /// <summary>
        /// The unit vector of the same direction; the zero vector stays zero.
        /// </summary>
        public Vector3 Normalized
        {
            get
            {
                double norm = System.Math.Sqrt(NormSquared);
                return norm == 0 ? this : this / norm;
            }
        }

        public void Normalize()
        {
            this = Normalized;
        }

        public double SumComponent()
        {
            return X1 + X2 + X3;
        }

        public double DotProduct(Vector3 v)
        {
            return X1 * v.X1 + X2 * v.X2 + X3 * v.X3;
        }

        public Vector3 CrossProduct(Vector3 v)
        {
            return new Vector3(X2 * v.X3 - X3 * v.X2, X3 * v.X1 - X1 * v.X3, X1 * v.X2 - X2 * v.X1);
        }

        /// <summary>
        /// The angle in [0, pi] between the directions of both vectors; a zero vector gives pi / 2.
        /// </summary>
        public double AngleNormalized(Vector3 v)
        {
            double cos = Normalized.DotProduct(v.Normalized);
            return System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, cos)));
        }

        public double DistanceSquared(Vector3 v)
        {
            return (this - v).NormSquared;
        }

        public Vector3 Product(double d)
        {
            return this * d;
        }

        /// <summary>
        /// Component-wise product.
        /// </summary>
        public Vector3 Product(Vector3 v)
        {
            return new Vector3(X1 * v.X1, X2 * v.X2, X3 * v.X3);
        }

        public int AbsMinComponentIndex
        {
            get
            {
                int index = System.Math.Abs(X1) <= System.Math.Abs(X2) ? 0 : 1;
                return System.Math.Abs(this[index]) <= System.Math.Abs(X3) ? index : 2;
            }
        }

        public int AbsMaxComponentIndex
        {
            get
            {
                int index = System.Math.Abs(X1) >= System.Math.Abs(X2) ? 0 : 1;
                return System.Math.Abs(this[index]) >= System.Math.Abs(X3) ? index : 2;
            }
        }

        public double AbsMinComponent { get { return this[AbsMinComponentIndex]; } }
        public double AbsMaxComponent { get { return this[AbsMaxComponentIndex]; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X1 + b.X1, a.X2 + b.X2, a.X3 + b.X3); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X1 - b.X1, a.X2 - b.X2, a.X3 - b.X3); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X1, -a.X2, -a.X3); }
        public static Vector3 operator *(Vector3 a, double d) { return new Vector3(a.X1 * d, a.X2 * d, a.X3 * d); }
        public static Vector3 operator *(double d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, double d) { return new Vector3(a.X1 / d, a.X2 / d, a.X3 / d); }

        /// <summary>
        /// A scalar d becomes (d, d, d).
        /// </summary>
        public static implicit operator Vector3(double d) { return new Vector3(d, d, d); }

        public bool Equals(Vector3 other)
        {
            return X1 == other.X1 && X2 == other.X2 && X3 == other.X3;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 && Equals((Vector3)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X1, X2, X3);
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####})", X1, X2, X3);
        }
    }

    /// <summary>
    /// A transformation of points and vectors.
    /// </summary>
    public interface ITransformation<T, TScalar>
    {
        /// <summary>
        /// Changes this transformation into "this, then <paramref name="transformation"/>"; null does nothing.
        /// </summary>
        void Append(ITransformation<T, TScalar> transformation);
        T TransformVector(T vector);
        void TransformPoint(ref T point);
        ITransformation<T, TScalar> Clone();
        ITransformation<T, TScalar> Inverse();
    }

    /// <summary>
    /// An affine transformation: a 3x3 matrix (given by its columns) and a translation.
    /// </summary>
    public class Transformation : ITransformation<Vector3, double>
    {
        private Vector3 _column1, _column2, _column3, _translation;

        public Transformation(Vector3 column1, Vector3 column2, Vector3 column3, Vector3 translation)
        {
            _column1 = column1;
            _column2 = column2;
            _column3 = column3;
            _translation = translation;
        }

        public static Transformation Translation(Vector3 translation)
        {
            return new Transformation(Vector3.E1, new Vector3(0, 1, 0), Vector3.E3, translation);
        }

        public void Append(ITransformation<Vector3, double> transformation)
        {
            if (transformation == null)
                return;
            _column1 = transformation.TransformVector(_column1);
            _column2 = transformation.TransformVector(_column2);
            _column3 = transformation.TransformVector(_column3);
            transformation.TransformPoint(ref _translation);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return _column1 * vector.X1 + _column2 * vector.X2 + _column3 * vector.X3;
        }

        public void TransformPoint(ref Vector3 point)
        {
            point = TransformVector(point) + _translation;
        }

        public ITransformation<Vector3, double> Clone()
        {
            return new Transformation(_column1, _column2, _column3, _translation);
        }

        /// <summary>
        /// The rows of the inverse matrix are the cross products of the columns over the determinant.
        /// </summary>
        public ITransformation<Vector3, double> Inverse()
        {
            double determinant = _column1.DotProduct(_column2.CrossProduct(_column3));
            Vector3 row1 = _column2.CrossProduct(_column3) / determinant;
            Vector3 row2 = _column3.CrossProduct(_column1) / determinant;
            Vector3 row3 = _column1.CrossProduct(_column2) / determinant;
            var inverse = new Transformation(new Vector3(row1.X1, row2.X1, row3.X1), new Vector3(row1.X2, row2.X2, row3.X2), new Vector3(row1.X3, row2.X3, row3.X3), Vector3.Zero);
            inverse._translation = -inverse.TransformVector(_translation);
            return inverse;
        }
    }

    public static class Helper
    {
        /// <summary>
        /// Mirrors a direction at a plane with the given unit normal: d - 2 (d . n) n.
        /// </summary>
        public static Vector3 ReflectionVector(Vector3 direction, Vector3 normal)
        {
            return direction - 2 * direction.DotProduct(normal) * normal;
        }

        /// <summary>
        /// Transforms the points in place.
        /// </summary>
        public static void TransformPoints(this IList<Vector3> points, ITransformation<Vector3, double> transformation)
        {
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                transformation.TransformPoint(ref point);
                points[i] = point;
            }
        }

        public static Vector3 ClosestTo(this IEnumerable<Vector3> points, Vector3 point)
        {
            return points.OrderBy(p => p.DistanceSquared(point)).First();
        }

        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            return new[] { item };
        }
    }
}
