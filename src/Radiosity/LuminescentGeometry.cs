/*
 * Turns a set of meshable light-source geometries into flat emitting patches at several mesh
 * resolutions, one per distance step, and picks the resolution that suits a squared distance. The
 * constructor records flux, light distribution and node, and moves the bounding box and three
 * reference directions into global space. It then meshes each geometry into polygons whose
 * centres, normals and areas become LuminescentElement objects grouped into a SurfaceLevel.
 * Serialization writes every field by name, and loading goes through a private empty constructor
 * followed by FillProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.Functions;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
    public class LuminescentGeometry : ISerializable
    {
        private Vector3 _opticalAxis;
        private Vector3 _c0;
        private Vector3 _c90;
        private IBoundingBox<Vector3> _boundingBox;
        private IFunction2<double, double> _luminousCharacteristic;
        /// <summary>
        /// Keyed by squared distance step and sorted ascending, so SurfaceElements can stop at the
        /// first key above its query; null until CreateSurfaceElements or FillProperties runs.
        /// </summary>
        private SortedDictionary<double, SurfaceLevel> _surfaceLevels;
        private double _totalFlux;
        private ISceneNode<Vector3> _node;
        private double _reductionFactor;
        /// <summary>
        /// Shared by all instances and keyed by the exact step value, so equal steps reuse one
        /// parameter object instead of building new meshers.
        /// </summary>
        private static Dictionary<double, SurfaceMeshParameters<Vector3>> _meshParametersCache = new Dictionary<double, SurfaceMeshParameters<Vector3>>();
        
        private LuminescentGeometry()
        {
        }
        public LuminescentGeometry(IEnumerable<IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>> geometries, ISceneNode<Vector3> node, 
                                    IFunction2<double, double> luminousCharacteristic, double totalFlux, double[] distanceSteps, double reductionFactor,
                                    double divisionFactor)
        {
            _surfaceLevels = null;
            _totalFlux = totalFlux;
            _luminousCharacteristic = luminousCharacteristic;
            _node = node;
            _reductionFactor = reductionFactor;
            // Merges the local boxes of all geometries into one, which is moved into global space
            // below when the node has a transformation.
            _boundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Merge(geometries.Select(i => i.BoundingBox));

            var globalTransformation = node.GlobalTransformation;
            if (globalTransformation != null) // change the optical axis to global one
            {
                // Local -Y is the optical axis, local +Z the C0 direction and local +X the C90
                // direction; each is taken into global space and normalized so that scaling in the
                // transformation does not change its length.
                _opticalAxis = globalTransformation.TransformVector(new Vector3(0.0, -1.0, 0.0)).Normalized;
                _c0 = globalTransformation.TransformVector(new Vector3(0.0, 0.0, 1.0)).Normalized;
                _c90 = globalTransformation.TransformVector(new Vector3(1.0, 0.0, 0.0)).Normalized;
                _boundingBox.Transform(globalTransformation);
            }
            else
            {
                _opticalAxis = new Vector3(0.0, -1.0, 0.0);
                _c0 = Vector3.E3;
                _c90 = Vector3.E1;
            }
                       
            // Must run after _node is set, since meshing reads Node.GlobalTransformation.
            CreateSurfaceElements(distanceSteps, divisionFactor, geometries);
        }           
        public IBoundingBox<Vector3> BoundingBox { get { return _boundingBox; }}
        public double ReductionFactor { get { return _reductionFactor; } }
        public ISceneNode<Vector3> Node { get { return _node; } }
        public Vector3 OpticalAxis { get { return _opticalAxis; } }
        public Vector3 C0 { get { return _c0; }}
        public Vector3 C90 { get { return _c90; } }
        public double TotalFlux { get { return _totalFlux; } }
        public IFunction2<double, double> LuminousCharacteristic { get { return _luminousCharacteristic; } }

        /// <summary>
        /// Returns the level with the largest key not above distSq, or the smallest key when distSq
        /// is below them all: with keys 1, 4 and 25, distSq 10 gives the level for 4, 30 gives 25
        /// and 0.5 gives 1. An empty dictionary makes First throw InvalidOperationException.
        /// </summary>
        public SurfaceLevel SurfaceElements(double distSq)
        {
            var level = _surfaceLevels.First();
            foreach (var entry in _surfaceLevels.Skip(1))
            {
                // Keys ascend, so once one exceeds distSq no later key can qualify.
                if (entry.Key > distSq)
                    break;

                level = entry;
            }
            return level.Value;
        }

        /// <summary>
        /// FillProperties reads each value back by these names, so the names must match but their
        /// order does not; the levels are stored in full, and loading does not mesh again.
        /// </summary>
        public void Serialize(ISerializationData data)
        {
            data.AddValueType(ReductionFactor, "ReductionFactor");
            data.AddValueType(OpticalAxis, "OpticalAxis");
            data.AddValueType(C0, "C0");
            data.AddValueType(C90, "C90");
            data.AddReferenceType(BoundingBox, "BoundingBox");
            data.AddReferenceType(LuminousCharacteristic, "LuminousCharacteristic");
            data.AddDictionary(_surfaceLevels, "_surfaceLevels", false);
            data.AddValueType(TotalFlux, "TotalFlux");
            data.AddReferenceType(Node, "Node");
        }
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties { get { return true; } }
            public object CreateObject(IDeserializationData data)
            {
                // Every field stays null or zero until FillProperties assigns it.
                return new LuminescentGeometry();
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                // Because of the as cast, an item of another type leaves geometry null, and the
                // first assignment then throws NullReferenceException.
                var geometry = item as LuminescentGeometry;
                geometry._node = data.GetPropertyValue("Node", default(ISceneNode<Vector3>));
                geometry._totalFlux = data.GetPropertyValue("TotalFlux", default(double));
                geometry._surfaceLevels = data.GetPropertyValue("_surfaceLevels", default(SortedDictionary<double, SurfaceLevel>));
                geometry._luminousCharacteristic = data.GetPropertyValue("LuminousCharacteristic", default(IFunction2<double, double>));
                geometry._boundingBox = data.GetPropertyValue("BoundingBox", default(IBoundingBox<Vector3>));
                geometry._c90 = data.GetPropertyValue("C90", default(Vector3));
                geometry._c0 = data.GetPropertyValue("C0", default(Vector3));
                geometry._opticalAxis = data.GetPropertyValue("OpticalAxis", default(Vector3));
                geometry._reductionFactor = data.GetPropertyValue("ReductionFactor", default(double));
            }
        }

        /// <summary>
        /// Create surface elements for each distance step
        /// </summary>
        /// <param name="distanceSteps"></param>
        /// <param name="divisionFactor"></param>
        /// <param name="geometries"></param>
        private void CreateSurfaceElements(double[] distanceSteps, double divisionFactor, 
                                            IEnumerable<IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>> geometries)
        {
            _surfaceLevels = new SortedDictionary<double, SurfaceLevel>();
            foreach (var distance in distanceSteps)
            {
                var area = 0.0;
                var elements = new List<LuminescentElement>();
                var squaredDistance = distance * distance;
                // For distance 2 and divisionFactor 4 the mesh step is 0.5 and the level is stored
                // under key 4, matching the squared distances SurfaceElements compares against.
                var step = distance / divisionFactor;
                // create surface elements from geometry, compute normals
                var parameters = MeshParameters(step);            
                foreach (var geometry in geometries)
                {                 
                    var polyGeometry = geometry.ToPolygons(parameters);
                    // The polygon geometry's own transformation is combined with the node's global
                    // one, or the node's is used alone, so the points end up in global space like
                    // the axes and the bounding box.
                    var transformation = polyGeometry.Transformation;
                    if (transformation != null)
                    {
                        transformation.Append(Node.GlobalTransformation);
                    }
                    else
                    {
                        transformation = Node.GlobalTransformation;
                    }
                    var points = polyGeometry.Points;
                    if(transformation != null)
                    {
                        // Transforms the point list in place; the polygons below read their
                        // corners from it through their index lists.
                        points.TransformPoints(transformation);
                    }
                    for (int i = 0; i < polyGeometry.ChildrenIndexes.Count; i++)
                    {
                        var indexPolygon = polyGeometry.ChildrenIndexes[i];
                        // Each polygon is built from the transformed points its index list
                        // selects, so area, middle and normal are in global coordinates.
                        var poly = new Polygon(new NotifyChangeList<Vector3>( indexPolygon.GetValues(points), false));
                        
                        var elementArea = poly.Area;
                        area += elementArea;
                        // The index is the polygon's position within the current geometry, so it
                        // restarts at zero for each geometry.
                        elements.Add(new LuminescentElement(i, poly.Middle, poly.Plane.Normal, elementArea));
                    }                   
                }
                foreach (var element in elements)
                {
                    // The fractions of one level add up to one: areas 1 and 3 give 0.25 and 0.75.
                    // A zero total area gives NaN for every element.
                    element.AreaFraction = element.Area / area;
                }
                // SortedDictionary.Add throws ArgumentException when two steps have the same
                // square, such as a repeated distance or 2 and -2.
                _surfaceLevels.Add(squaredDistance, new SurfaceLevel(elements, area));
            }
        }

        /// <summary>
        /// On a cache miss it builds uniform curve and surface meshers with this step, with
        /// triangleSizeByArea set, and declares only the position channel for both channel sets.
        /// </summary>
        private SurfaceMeshParameters<Vector3> MeshParameters(double step)
        {
            SurfaceMeshParameters<Vector3> parameters = null;
            if (!_meshParametersCache.TryGetValue(step, out parameters))
            {                                                               
                var curveMesher = new UniformParametricCurveMesher(step);
                var surfaceMesher = new UniformParametricSurfaceMesher(step, triangleSizeByArea: true);
                parameters = new SurfaceMeshParameters<Vector3>(curveMesher, surfaceMesher, new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position),
                                                                new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position));
                _meshParametersCache[step] = parameters;
            }
            return parameters;
        }

        /// <summary>
        /// Holds the elements meshed at one distance step together with their summed area, which is
        /// the denominator of each element's AreaFraction.
        /// </summary>
        public class SurfaceLevel : ISerializable
        {
            public SurfaceLevel(List<LuminescentElement> surfaceElements, double totalArea)
            {
                SurfaceElements = surfaceElements;
                TotalArea = totalArea;
            }

            public List<LuminescentElement> SurfaceElements { get; private set; }
            public double TotalArea { get; private set; }
            public void Serialize(ISerializationData data)
            {
                data.AddArray(SurfaceElements, "SurfaceElements", false);
                data.AddValueType(TotalArea, "TotalArea");
            }

            public class Activator : IObjectActivator
            {
                public bool CanFillProperties { get { return false; } }
                public object CreateObject(IDeserializationData data)
                {
                    // Rebuilds the level in one call from the stored element list and total area,
                    // since CanFillProperties returns false.
                    return new SurfaceLevel(data.GetPropertyValue("SurfaceElements", default(List<LuminescentElement>)), data.GetPropertyValue("TotalArea", default(double)));
                }

                public void FillProperties(IDeserializationData data, object item)
                {
                    throw new NotSupportedException();
                }
            }
        }
    }
}
