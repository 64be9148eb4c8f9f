// Stands in for the LorsaRa framework, which is not available: holds only what LorsaRa.Lighting calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math.Geometry
{
    public class UniformParametricCurveMesher
    {
        public UniformParametricCurveMesher(double step)
        {
            Step = step;
        }

        public double Step { get; private set; }
    }

    /// <summary>
    /// Meshes a surface into pieces no larger than <see cref="Step"/> along each parameter.
    /// </summary>
    public class UniformParametricSurfaceMesher
    {
        public UniformParametricSurfaceMesher(double step, bool triangleSizeByArea = false)
        {
            Step = step;
            TriangleSizeByArea = triangleSizeByArea;
        }

        public double Step { get; private set; }
        public bool TriangleSizeByArea { get; private set; }
    }
}

namespace LorsaRa.Math.LinearAlgebra.Geometry.Channels
{
    /// <summary>
    /// Declares a per-point channel of values of type T by name.
    /// </summary>
    public class ChannelDeclaration<T>
    {
        public ChannelDeclaration(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ChannelSetDeclaration<T>
    {
        public ChannelSetDeclaration(params ChannelDeclaration<T>[] channels)
        {
            Channels = channels;
        }

        public IList<ChannelDeclaration<T>> Channels { get; private set; }
    }

    public static class CommonChannels<T>
    {
        public static readonly ChannelDeclaration<T> Position = new ChannelDeclaration<T>("Position");
    }
}

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
    public interface ILine<T>
    {
        T Start { get; }
        /// <summary>
        /// Of unit length.
        /// </summary>
        T Direction { get; }
    }

    public interface ILineIntersectable<T>
    {
        bool Intersect(ILine<T> line, double tolerance);
    }

    public interface IPointIntersection<T>
    {
        T Point { get; }
        T Normal { get; }
    }

    public class PointIntersection : IPointIntersection<Vector3>
    {
        public PointIntersection(Vector3 point, Vector3 normal)
        {
            Point = point;
            Normal = normal;
        }

        public Vector3 Point { get; private set; }
        public Vector3 Normal { get; private set; }
    }

    public interface IGeometry<T>
    {
        /// <summary>
        /// The hits of the line in the geometry's own space, each with the surface's own normal.
        /// </summary>
        IEnumerable<IPointIntersection<T>> IntersectionPoints(ILine<T> line);
    }

    public interface IBoundingBox<T>
    {
        /// <summary>
        /// The centre.
        /// </summary>
        T Position { get; }
        void Transform(ITransformation<T, double> transformation);
        bool Intersects(ILine<T> line, double tolerance);
        /// <summary>
        /// A new box holding this one and the other.
        /// </summary>
        IBoundingBox<T> Union(IBoundingBox<T> other);
    }

    public interface ISurfaceMeshParameters<T>
    {
        UniformParametricSurfaceMesher SurfaceMesher { get; }
        ChannelSetDeclaration<T> SurfaceChannels { get; }
    }

    public class SurfaceMeshParameters<T> : ISurfaceMeshParameters<T>
    {
        public SurfaceMeshParameters(UniformParametricCurveMesher curveMesher, UniformParametricSurfaceMesher surfaceMesher,
            ChannelSetDeclaration<T> curveChannels, ChannelSetDeclaration<T> surfaceChannels)
        {
            CurveMesher = curveMesher;
            SurfaceMesher = surfaceMesher;
            CurveChannels = curveChannels;
            SurfaceChannels = surfaceChannels;
        }

        public UniformParametricCurveMesher CurveMesher { get; private set; }
        public UniformParametricSurfaceMesher SurfaceMesher { get; private set; }
        public ChannelSetDeclaration<T> CurveChannels { get; private set; }
        public ChannelSetDeclaration<T> SurfaceChannels { get; private set; }
    }

    public interface IMeshable<TParams, T>
    {
        /// <summary>
        /// A new mesh on every call.
        /// </summary>
        PolygonMesh ToPolygons(TParams parameters);
        IBoundingBox<T> BoundingBox { get; }
    }

    /// <summary>
    /// An edge between two point indices; (a, b) equals (b, a).
    /// </summary>
    public struct IndexLine
    {
        public IndexLine(int index1, int index2)
        {
            Index1 = index1;
            Index2 = index2;
        }

        public int Index1 { get; private set; }
        public int Index2 { get; private set; }

        public override bool Equals(object obj)
        {
            if (!(obj is IndexLine))
                return false;
            var line = (IndexLine)obj;
            return (Index1 == line.Index1 && Index2 == line.Index2) || (Index1 == line.Index2 && Index2 == line.Index1);
        }

        public override int GetHashCode()
        {
            return System.Math.Min(Index1, Index2) * 397 ^ System.Math.Max(Index1, Index2);
        }
    }

    /// <summary>
    /// A polygon given by the indices of its corners in a point list.
    /// </summary>
    public class IndexPolygon : IEnumerable<int>
    {
        public IndexPolygon(IEnumerable<int> indices)
        {
            Data = new List<int>(indices);
        }

        public IList<int> Data { get; private set; }

        public IEnumerable<T> GetValues<T>(IList<T> values)
        {
            return Data.Select(i => values[i]);
        }

        public IEnumerator<int> GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A flat list of items tested box by box.
    /// </summary>
    public class BoundingVolumeHierarchy<T>
    {
        private readonly IList<T> _items;
        private readonly IList<IBoundingBox<Vector3>> _boxes;

        public BoundingVolumeHierarchy(IList<T> items, IList<IBoundingBox<Vector3>> boxes)
        {
            _items = items;
            _boxes = boxes;
        }

        public IEnumerable<T> Intersectables(ILine<Vector3> line, double tolerance)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (_boxes[i] != null && _boxes[i].Intersects(line, tolerance))
                    yield return _items[i];
            }
        }
    }

    public static class Helper
    {
        /// <summary>
        /// A new box holding all the boxes, or null when there are none.
        /// </summary>
        public static IBoundingBox<T> Merge<T>(IEnumerable<IBoundingBox<T>> boxes)
        {
            IBoundingBox<T> result = null;
            foreach (var box in boxes.Where(b => b != null))
            {
                result = (result ?? box).Union(box);
            }
            return result;
        }
    }
}

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
    /// <summary>
    /// Two points give the segment between them; a point, a direction and true give a ray.
    /// </summary>
    public class Line : ILine<Vector3>
    {
        public Line(Vector3 start, Vector3 end)
            : this(start, end, false)
        {
        }

        public Line(Vector3 start, Vector3 second, bool isRay)
        {
            Start = start;
            if (isRay)
            {
                Direction = second.Normalized;
                Length = double.PositiveInfinity;
            }
            else
            {
                Direction = (second - start).Normalized;
                Length = System.Math.Sqrt((second - start).NormSquared);
            }
        }

        public Vector3 Start { get; private set; }
        public Vector3 Direction { get; private set; }
        /// <summary>
        /// The length of a segment; infinite for a ray.
        /// </summary>
        public double Length { get; private set; }

        public void Transform(ITransformation<Vector3, double> transformation)
        {
            Vector3 start = Start;
            transformation.TransformPoint(ref start);
            if (double.IsInfinity(Length))
            {
                Direction = transformation.TransformVector(Direction).Normalized;
            }
            else
            {
                Vector3 end = Start + Direction * Length;
                transformation.TransformPoint(ref end);
                Direction = (end - start).Normalized;
                Length = System.Math.Sqrt((end - start).NormSquared);
            }
            Start = start;
        }

        public static Line Copy(ILine<Vector3> line)
        {
            var copy = new Line(line.Start, line.Direction, true);
            var segment = line as Line;
            if (segment != null)
                copy.Length = segment.Length;
            return copy;
        }
    }

    public class Plane
    {
        public Plane(Vector3 normal)
        {
            Normal = normal;
        }

        public Vector3 Normal { get; private set; }
    }

    /// <summary>
    /// A planar polygon; its normal follows the winding of its points.
    /// </summary>
    public class Polygon
    {
        public Polygon(IList<Vector3> points)
        {
            Points = points;
        }

        public IList<Vector3> Points { get; private set; }

        /// <summary>
        /// Twice the vector area (Newell): its direction is the normal, its length twice the area.
        /// </summary>
        private Vector3 DoubleVectorArea
        {
            get
            {
                Vector3 sum = Vector3.Zero;
                for (int i = 0; i < Points.Count; i++)
                    sum += Points[i].CrossProduct(Points[(i + 1) % Points.Count]);
                return sum;
            }
        }

        public double Area { get { return System.Math.Sqrt(DoubleVectorArea.NormSquared) / 2; } }

        public Plane Plane { get { return new Plane(DoubleVectorArea.Normalized); } }

        public bool IsValid { get { return Points.Count >= 3 && Area > 1e-12; } }

        /// <summary>
        /// The area centroid, from a fan of triangles around the first point.
        /// </summary>
        public Vector3 Middle
        {
            get
            {
                Vector3 normal = DoubleVectorArea;
                Vector3 sum = Vector3.Zero;
                double total = 0;
                for (int i = 1; i + 1 < Points.Count; i++)
                {
                    double weight = (Points[i] - Points[0]).CrossProduct(Points[i + 1] - Points[0]).DotProduct(normal);
                    sum += (Points[0] + Points[i] + Points[i + 1]) / 3 * weight;
                    total += weight;
                }
                return total == 0 ? Points.Aggregate(Vector3.Zero, (a, b) => a + b) / Points.Count : sum / total;
            }
        }
    }

    /// <summary>
    /// Points, polygons (children) given by point indices, and named channels of values per point
    /// and per child.
    /// </summary>
    public class PolygonMesh
    {
        private ITransformation<Vector3, double> _transformation;

        public PolygonMesh()
        {
            Points = new List<Vector3>();
            ChildrenIndexes = new List<IndexPolygon>();
            PointsChannels = new ChannelAccess<string>();
            ChildrenChannels = new ChannelAccess<string>();
        }

        public IList<Vector3> Points { get; private set; }
        public IList<IndexPolygon> ChildrenIndexes { get; private set; }
        public IChannelAccess<string> PointsChannels { get; private set; }
        public IChannelAccess<string> ChildrenChannels { get; private set; }

        /// <summary>
        /// The mesh's own transformation, or null; a copy is returned.
        /// </summary>
        public ITransformation<Vector3, double> Transformation
        {
            get { return _transformation == null ? null : _transformation.Clone(); }
            set { _transformation = value; }
        }

        /// <summary>
        /// Child <paramref name="index"/> as a polygon in the mesh's own coordinates.
        /// </summary>
        public Polygon this[int index]
        {
            get { return new Polygon(ChildrenIndexes[index].GetValues(Points).ToArray()); }
        }

        /// <summary>
        /// Appends a child; with <paramref name="addChannelValues"/> every children channel gets a
        /// default entry for it.
        /// </summary>
        public void Add(bool addChannelValues, params int[] indices)
        {
            ChildrenIndexes.Add(new IndexPolygon(indices));
            if (addChannelValues)
            {
                foreach (var channel in ChildrenChannels)
                    channel.AddDefault();
            }
        }

        public void RemoveChild(int index)
        {
            ChildrenIndexes.RemoveAt(index);
            foreach (var channel in ChildrenChannels)
                channel.RemoveAt(index);
        }

        public Channel<string, T> PointsChannel<T>(string name)
        {
            return PointsChannels.OfType<Channel<string, T>>().FirstOrDefault(c => c.Key == name);
        }

        public Channel<string, T> ChildrenChannel<T>(string name)
        {
            return ChildrenChannels.OfType<Channel<string, T>>().FirstOrDefault(c => c.Key == name);
        }
    }

    /// <summary>
    /// An axis-aligned box.
    /// </summary>
    public class BoundingBox : IBoundingBox<Vector3>
    {
        private Vector3 _min, _max;

        public BoundingBox(IEnumerable<Vector3> points)
        {
            _min = new Vector3(double.MaxValue, double.MaxValue, double.MaxValue);
            _max = new Vector3(double.MinValue, double.MinValue, double.MinValue);
            foreach (var point in points)
            {
                for (int i = 0; i < 3; i++)
                {
                    _min[i] = System.Math.Min(_min[i], point[i]);
                    _max[i] = System.Math.Max(_max[i], point[i]);
                }
            }
        }

        public Vector3 Position { get { return (_min + _max) / 2; } }

        private IEnumerable<Vector3> Corners
        {
            get
            {
                for (int i = 0; i < 8; i++)
                    yield return new Vector3((i & 1) == 0 ? _min.X1 : _max.X1, (i & 2) == 0 ? _min.X2 : _max.X2, (i & 4) == 0 ? _min.X3 : _max.X3);
            }
        }

        public void Transform(ITransformation<Vector3, double> transformation)
        {
            var corners = Corners.ToList();
            corners.TransformPoints(transformation);
            var box = new BoundingBox(corners);
            _min = box._min;
            _max = box._max;
        }

        public IBoundingBox<Vector3> Union(IBoundingBox<Vector3> other)
        {
            return new BoundingBox(Corners.Concat(((BoundingBox)other).Corners));
        }

        /// <summary>
        /// Slab test of the line (within its length) against the box grown by the tolerance.
        /// </summary>
        public bool Intersects(ILine<Vector3> line, double tolerance)
        {
            var segment = line as Line;
            double tMin = 0, tMax = segment == null ? double.PositiveInfinity : segment.Length;
            for (int i = 0; i < 3; i++)
            {
                double start = line.Start[i], direction = line.Direction[i];
                double low = _min[i] - tolerance, high = _max[i] + tolerance;
                if (direction == 0)
                {
                    if (start < low || start > high)
                        return false;
                    continue;
                }
                double t1 = (low - start) / direction, t2 = (high - start) / direction;
                tMin = System.Math.Max(tMin, System.Math.Min(t1, t2));
                tMax = System.Math.Min(tMax, System.Math.Max(t1, t2));
                if (tMin > tMax)
                    return false;
            }
            return true;
        }
    }
}
