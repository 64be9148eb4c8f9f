// Stands in for the LorsaRa framework, which is not available: holds only what LorsaRa.Lighting calls.
// Its one concrete geometry is a flat rectangle; scene nodes carry it with a material and an
// optional transformation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Geometries
{
    /// <summary>
    /// A flat rectangle: a corner and two edge vectors. Its normal is edge1 x edge2, normalized.
    /// </summary>
    public class Rectangle : IGeometry<Vector3>, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>
    {
        public Rectangle(Vector3 corner, Vector3 edge1, Vector3 edge2)
        {
            Corner = corner;
            Edge1 = edge1;
            Edge2 = edge2;
        }

        public Vector3 Corner { get; private set; }
        public Vector3 Edge1 { get; private set; }
        public Vector3 Edge2 { get; private set; }
        public Vector3 Normal { get { return Edge1.CrossProduct(Edge2).Normalized; } }

        /// <summary>
        /// A new box on every call.
        /// </summary>
        public IBoundingBox<Vector3> BoundingBox
        {
            get { return new BoundingBox(new[] { Corner, Corner + Edge1, Corner + Edge2, Corner + Edge1 + Edge2 }); }
        }

        /// <summary>
        /// The hits of the line within its length, the line parameter taken from -1e-9 on.
        /// </summary>
        public IEnumerable<IPointIntersection<Vector3>> IntersectionPoints(ILine<Vector3> line)
        {
            Vector3 normal = Normal;
            double denominator = normal.DotProduct(line.Direction);
            if (System.Math.Abs(denominator) < 1e-12)
                yield break;
            double t = normal.DotProduct(Corner - line.Start) / denominator;
            var segment = line as Line;
            if (t < -1e-9 || (segment != null && t > segment.Length + 1e-9))
                yield break;
            Vector3 point = line.Start + line.Direction * t;
            double u = (point - Corner).DotProduct(Edge1) / Edge1.NormSquared;
            double v = (point - Corner).DotProduct(Edge2) / Edge2.NormSquared;
            if (u >= -1e-9 && u <= 1 + 1e-9 && v >= -1e-9 && v <= 1 + 1e-9)
                yield return new PointIntersection(point, normal);
        }

        /// <summary>
        /// A grid of quads no larger than the surface mesher's step, wound so that each face's
        /// normal is the rectangle's; one points channel for each declared channel but Position.
        /// </summary>
        public PolygonMesh ToPolygons(ISurfaceMeshParameters<Vector3> parameters)
        {
            double step = parameters.SurfaceMesher.Step;
            int n1 = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Sqrt(Edge1.NormSquared) / step - 1e-9));
            int n2 = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Sqrt(Edge2.NormSquared) / step - 1e-9));
            var mesh = new PolygonMesh();
            for (int j = 0; j <= n2; j++)
                for (int i = 0; i <= n1; i++)
                    mesh.Points.Add(Corner + Edge1 * ((double)i / n1) + Edge2 * ((double)j / n2));
            for (int j = 0; j < n2; j++)
                for (int i = 0; i < n1; i++)
                {
                    int first = j * (n1 + 1) + i;
                    mesh.Add(false, first, first + 1, first + n1 + 2, first + n1 + 1);
                }
            if (parameters.SurfaceChannels != null)
            {
                foreach (var declaration in parameters.SurfaceChannels.Channels.Where(c => c != CommonChannels<Vector3>.Position))
                {
                    var channel = new Channel<string, Vector3>(declaration.Name);
                    foreach (var point in mesh.Points)
                        channel.AddDefault();
                    ((ChannelAccess<string>)mesh.PointsChannels).Add(channel);
                }
            }
            return mesh;
        }
    }
}

namespace LorsaRa.Modelling.Geometry
{
    public static class Helper
    {
        /// <summary>
        /// Whether no part of the geometry can see another; a flat rectangle can't.
        /// </summary>
        public static bool IsConvex(IGeometry<Vector3> geometry)
        {
            return geometry is Geometries.Rectangle;
        }
    }
}

namespace LorsaRa.Modelling.Materials
{
    /// <summary>
    /// Paints a surface; reports changes of its own properties.
    /// </summary>
    public abstract class Brush : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract Brush Clone();

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    public class ColorBrush : Brush
    {
        private ColorAScRGB _color;

        public ColorBrush(ColorAScRGB color)
        {
            _color = color;
        }

        public ColorAScRGB Color
        {
            get { return _color; }
            set
            {
                _color = value;
                OnPropertyChanged("Color");
            }
        }

        public override Brush Clone()
        {
            return new ColorBrush(_color);
        }
    }
}

namespace LorsaRa.Modelling.Scene.Materials
{
    public interface IMaterial<T>
    {
    }
}

namespace LorsaRa.Modelling.Scene.Materials.D3
{
    public enum SurfaceModes
    {
        Front,
        Back,
        Both
    }

    /// <summary>
    /// A material painting a surface with a fill brush. A change of a property, or of the fill
    /// brush's colour ("Fill.Color"), reaches DoOnPropertyChanged after the value is set.
    /// </summary>
    public class SurfaceMaterial : IMaterial<Vector3>, ICloneable, INameDescription, IHaveAvailableProperties, ISerializable, INotifyPropertyChanged
    {
        public static readonly IProperty FillProperty = Common.PropertyDefinitions.Helper.PropertyOf<SurfaceMaterial>("Fill", true, false, null);

        private Brush _fill;

        protected SurfaceMaterial()
        {
        }

        public SurfaceMaterial(SurfaceModes surfaceMode, Brush fill, ISurfaceMeshParameters<Vector3> meshParameters, Brush backFill)
        {
            SurfaceMode = surfaceMode;
            MeshParameters = meshParameters;
            BackFill = backFill;
            AttachFill(fill);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SurfaceModes SurfaceMode { get; private set; }
        public ISurfaceMeshParameters<Vector3> MeshParameters { get; private set; }
        /// <summary>
        /// The back side's brush; null paints it with Fill.
        /// </summary>
        public Brush BackFill { get; private set; }

        public Brush Fill
        {
            get { return _fill; }
            set { SetValue("Fill", value, _fill, () => AttachFill(value), true); }
        }

        public virtual IEnumerable<IProperty> AvailableProperties
        {
            get { return new[] { FillProperty }; }
        }

        /// <summary>
        /// A copy of the runtime type with a brush of its own and no listeners.
        /// </summary>
        public object Clone()
        {
            var copy = (SurfaceMaterial)MemberwiseClone();
            copy.PropertyChanged = null;
            copy._fill = null;
            copy.AttachFill(_fill == null ? null : _fill.Clone());
            return copy;
        }

        public virtual void Serialize(ISerializationData data)
        {
            data.AddValueType(SurfaceMode, "SurfaceMode");
            data.AddReferenceType(MeshParameters, "MeshParameters");
            var brush = _fill as ColorBrush;
            if (brush != null)
                data.AddValueType(brush.Color, "FillColor");
        }

        protected virtual void DoOnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        /// <param name="undoable">Kept for the framework's signature; the stand-in keeps no undo history.</param>
        protected void SetValue<T>(string name, T newValue, T oldValue, Action setter, bool undoable)
        {
            SetValue(name, !EqualityComparer<T>.Default.Equals(newValue, oldValue), newValue, oldValue, setter, undoable);
        }

        /// <summary>
        /// Runs the setter and then reports the change, only if <paramref name="changed"/>.
        /// </summary>
        protected void SetValue<T>(string name, bool changed, T newValue, T oldValue, Action setter, bool undoable)
        {
            if (!changed)
                return;
            setter();
            DoOnPropertyChanged(new PropertyChangedEventArgs(name));
        }

        private void AttachFill(Brush fill)
        {
            if (_fill != null)
                _fill.PropertyChanged -= OnFillChanged;
            _fill = fill;
            if (_fill != null)
                _fill.PropertyChanged += OnFillChanged;
        }

        private void OnFillChanged(object sender, PropertyChangedEventArgs e)
        {
            DoOnPropertyChanged(new PropertyChangedEventArgs("Fill." + e.PropertyName));
        }

        public class Activator : IObjectActivator
        {
            public bool CanFillProperties { get { return true; } }

            public virtual object CreateObject(IDeserializationData data)
            {
                return new SurfaceMaterial();
            }

            public virtual void FillProperties(IDeserializationData data, object item)
            {
                var material = (SurfaceMaterial)item;
                material.SurfaceMode = data.GetPropertyValue("SurfaceMode", SurfaceModes.Both);
                material.MeshParameters = data.GetPropertyValue<ISurfaceMeshParameters<Vector3>>("MeshParameters", null);
                material.AttachFill(new ColorBrush(data.GetPropertyValue<ColorAScRGB>("FillColor")));
            }
        }
    }
}

namespace LorsaRa.Modelling.Scene.Nodes
{
    public interface ISceneNode<T>
    {
        ISceneNode<T> Parent { get; }
        IEnumerable<ISceneNode<T>> Children { get; }
        DynamicProperties DP { get; }
        /// <summary>
        /// From this node's space to world space; null when neither it nor a parent has one.
        /// </summary>
        ITransformation<T, double> GlobalTransformation { get; }
        ITransformation<T, double> InverseGlobalTransformation { get; }
        /// <summary>
        /// The world box of this node and its subtree.
        /// </summary>
        IBoundingBox<T> GlobalBoundingBox { get; }
        IBoundingBox<T> GlobalBoundingBoxOfThisNode { get; }
    }

    public interface IGeometryNode<T> : ISceneNode<T>
    {
        IGeometry<T> Geometry { get; }
        IMaterial<T> Material { get; }
    }

    /// <summary>
    /// A node with children, dynamic properties and an optional transformation.
    /// </summary>
    public abstract class SceneNode<T> : ISceneNode<T>
    {
        private readonly List<ISceneNode<T>> _children = new List<ISceneNode<T>>();

        protected SceneNode(ITransformation<T, double> transformation)
        {
            Transformation = transformation;
            DP = new DynamicProperties();
        }

        public ISceneNode<T> Parent { get; private set; }
        public IEnumerable<ISceneNode<T>> Children { get { return _children; } }
        public DynamicProperties DP { get; private set; }
        public ITransformation<T, double> Transformation { get; set; }

        public void Add(SceneNode<T> child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        public ITransformation<T, double> GlobalTransformation
        {
            get
            {
                var parent = Parent == null ? null : Parent.GlobalTransformation;
                if (Transformation == null)
                    return parent;
                var result = Transformation.Clone();
                result.Append(parent);
                return result;
            }
        }

        public ITransformation<T, double> InverseGlobalTransformation
        {
            get
            {
                var global = GlobalTransformation;
                return global == null ? null : global.Inverse();
            }
        }

        public IBoundingBox<T> GlobalBoundingBox
        {
            get { return Math.LinearAlgebra.Geometry.Helper.Merge(new[] { GlobalBoundingBoxOfThisNode }.Concat(_children.Select(c => c.GlobalBoundingBox))); }
        }

        public virtual IBoundingBox<T> GlobalBoundingBoxOfThisNode
        {
            get { return null; }
        }
    }

    public class GroupNode<T> : SceneNode<T>
    {
        public GroupNode(ITransformation<T, double> transformation = null)
            : base(transformation)
        {
        }
    }

    /// <summary>
    /// A node carrying a geometry and its material; it answers line intersections in world space.
    /// </summary>
    public class GeometryNode : SceneNode<Vector3>, IGeometryNode<Vector3>, ILineIntersectable<Vector3>
    {
        public GeometryNode(IGeometry<Vector3> geometry, IMaterial<Vector3> material, ITransformation<Vector3, double> transformation = null)
            : base(transformation)
        {
            Geometry = geometry;
            Material = material;
        }

        public IGeometry<Vector3> Geometry { get; private set; }
        public IMaterial<Vector3> Material { get; private set; }

        public override IBoundingBox<Vector3> GlobalBoundingBoxOfThisNode
        {
            get
            {
                var meshable = Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>;
                var box = meshable == null ? null : meshable.BoundingBox;
                var global = GlobalTransformation;
                if (box != null && global != null)
                    box.Transform(global);
                return box;
            }
        }

        /// <summary>
        /// The hits of the line in world space, with world normals.
        /// </summary>
        public IEnumerable<IPointIntersection<Vector3>> GlobalIntersectionPoints(ILine<Vector3> line)
        {
            var global = GlobalTransformation;
            if (global == null)
                return Geometry.IntersectionPoints(line);
            var local = Line.Copy(line);
            local.Transform(global.Inverse());
            return Geometry.IntersectionPoints(local).Select(hit =>
            {
                Vector3 point = hit.Point;
                global.TransformPoint(ref point);
                return (IPointIntersection<Vector3>)new PointIntersection(point, global.TransformVector(hit.Normal).Normalized);
            }).ToList();
        }

        public bool Intersect(ILine<Vector3> line, double tolerance)
        {
            return GlobalIntersectionPoints(line).Any();
        }
    }

    public static class Helper
    {
        public static TValue Value<TValue>(this ISceneNode<Vector3> node, DynamicProperty property)
        {
            return (TValue)node.DP[property];
        }

        /// <summary>
        /// The node and its descendants, going down into a node's children only where
        /// <paramref name="descend"/> holds (null: everywhere).
        /// </summary>
        public static IEnumerable<ISceneNode<T>> ThisAndAllChildren<T>(this ISceneNode<T> node, Func<ISceneNode<T>, bool> descend = null)
        {
            yield return node;
            if (descend != null && !descend(node))
                yield break;
            foreach (var child in node.Children)
                foreach (var item in child.ThisAndAllChildren(descend))
                    yield return item;
        }

        /// <summary>
        /// The world hits, farther than <paramref name="tolerance"/> from the line's start, of the
        /// intersectable nodes that pass <paramref name="predicate"/>: in the whole subtree, or only
        /// this node when <paramref name="includeChildren"/> is false.
        /// </summary>
        public static IEnumerable<Tuple<ISceneNode<Vector3>, IPointIntersection<Vector3>>> IntersectedNodes(this ISceneNode<Vector3> node,
            ILine<Vector3> line, double tolerance, bool includeChildren, Func<ILineIntersectable<Vector3>, bool> predicate)
        {
            var nodes = includeChildren ? node.ThisAndAllChildren() : node.ToEnumerable();
            foreach (var geometryNode in nodes.OfType<GeometryNode>().Where(n => predicate == null || predicate(n)))
            {
                foreach (var hit in geometryNode.GlobalIntersectionPoints(line))
                {
                    if ((hit.Point - line.Start).DotProduct(line.Direction) > tolerance)
                        yield return Tuple.Create((ISceneNode<Vector3>)geometryNode, hit);
                }
            }
        }

        public static Tuple<ISceneNode<Vector3>, IPointIntersection<Vector3>> ClosestNode(this IEnumerable<Tuple<ISceneNode<Vector3>, IPointIntersection<Vector3>>> hits, Vector3 point)
        {
            return hits.OrderBy(h => h.Item2.Point.DistanceSquared(point)).FirstOrDefault();
        }
    }
}
