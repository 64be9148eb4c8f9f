using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Lighting.Radiosity
{
    using Common;
    using Common.Collections;
    using Common.XML;
    using Lighting.Scene.Nodes;
    using Math;
    using Math.LinearAlgebra;
    using Math.LinearAlgebra.Geometry;
    using Math.LinearAlgebra.Geometry.D3;
    using Modelling.Scene.Nodes;
    using Properties;
    using System.Collections;


    /// <summary>
    /// A radiosity computation
    /// </summary>
    public class Radiosity : IDisposable, ISerializable
    {
        /// <summary>
        /// The maximum count of cached view factors
        /// </summary>
        public int MaxCacheCount;

        /// <summary>
        /// Dummy ctor for serialization
        /// </summary>
        private Radiosity() { }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="scene">The nodes the radiosity is computed on</param>
        /// <param name="luminescents">The luminescent geometries for the computation</param>
        /// <param name="illuminated">The illuminated geometries for the computation</param>
        /// <param name="tolerance">The tolerance value for various calculations</param>
        /// <param name="iterations">The iteration count of the radiosity computation</param>
        /// <param name="minAcceptedDistance">The minimal accepted distance for computation</param>
        /// <param name="progressReporter">A progress reporter, receiving the progress value [0-100 percentage] and a status text, return false to break</param>
        public Radiosity(IList<ISceneNode<Vector3>> scene, IList<LuminescentGeometry> luminescents, IList<IlluminatedGeometry> illuminated,
            double tolerance = 1e-6, uint iterations = 1, double minAcceptedDistance = 0.1, Func<double, string, bool> progressReporter = null)
        {
            // Only the scene list is checked; a null luminescent or illuminated list is accepted
            // here and fails later when a computation walks it.
            ValidationHelper.ValidateNonNullArgument(scene, "scene");

            // Flattened hit-test candidates: each root with all its descendants, keeping only
            // geometry nodes without a luminous characteristic, so a luminaire never shadows the
            // surfaces it lights.
            List<ISceneNode<Vector3>> list = new List<ISceneNode<Vector3>>();
            foreach (var item in scene)
            {
                list.Add(
                    item.ThisAndAllChildren(n => n is GroupNode<Vector3>)
                    .Where(n => HitTestPredicate(n)));
            }

            // create hit test BVH
            var boundingBoxes = list.Select(n => (n is GroupNode<Vector3> ? n.GlobalBoundingBox : n.GlobalBoundingBoxOfThisNode)).ToArray();
            // Node list and box array are built from the same sequence, so index i of one matches
            // index i of the other; keep them in step.
            _bvh = new BoundingVolumeHierarchy<ISceneNode<Vector3>>(list, boundingBoxes);

            _luminescentGeometries = luminescents;
            _illuminatedGeometries = illuminated;

            // init. some stuff
            Tolerance = tolerance;
            // Zero iterations means direct illumination only; no view-factor cache is created and
            // no reflected pass runs.
            Iterations = iterations;
            // Both the illuminance code and the view factor compare squared distances with its
            // square, so 0.1 rejects light and reflections closer than 0.1.
            MinAcceptedDistance = minAcceptedDistance;

            ProgressReporter = progressReporter;
        }


        /// <summary>
        /// The minimal illuminance value of the geometry
        /// </summary>
        /// <remarks>Note: performs full update: O(nnz)</remarks>
        public double MinIllumination
        {
            get
            {
                // NaN marks the cached extreme as stale; it is reset to NaN whenever illumination
                // values are cleared.
                if (double.IsNaN(_minIllumination))
                {
                    // A full update fills the illumination pair together, so reading the min also
                    // refreshes the max.
                    UpdateMinMaxIllumination();
                }

                return _minIllumination;
            }
        }


        /// <summary>
        /// The maximal illuminance value of the geometry
        /// </summary>
        /// <remarks>Note: performs full update: O(nnz)</remarks>
        public double MaxIllumination
        {
            get
            {
                if (double.IsNaN(_maxIllumination))
                {
                    UpdateMinMaxIllumination();
                }

                return _maxIllumination;
            }
        }


        /// <summary>
        /// The minimal brightness value of the geometry
        /// </summary>
        /// <remarks>Note: performs full update: O(nnz)</remarks>
        public double MinBrightness
        {
            get
            {
                if (double.IsNaN(_minBrightness))
                {
                    // Brightness multiplies illumination by each element's reflectance spectrum,
                    // so it is refreshed separately from the illumination extremes.
                    UpdateMinMaxBrightness();
                }

                return _minBrightness;
            }
        }


        /// <summary>
        /// The maximal brightness value of the geometry
        /// </summary>
        /// <remarks>Note: performs full update: O(nnz)</remarks>
        public double MaxBrightness
        {
            get
            {
                if (double.IsNaN(_maxBrightness))
                {
                    UpdateMinMaxBrightness();
                }

                return _maxBrightness;
            }
        }


        /// <summary>
        /// The luminescent geometries of the raadiosity computation
        /// </summary>
        public IList<LuminescentGeometry> LuminescentGeometries
        {
            get { return _luminescentGeometries; }
        }


        /// <summary>
        /// The illuminated geometries of the radiosity computation
        /// </summary>
        public IList<IlluminatedGeometry> IlluminatedGeometries
        {
            get { return _illuminatedGeometries; }
        }


        /// <summary>
        /// Returns an enumeration of all illuminated elements in the scene
        /// </summary>
        public IEnumerable<IlluminatedElement> IlluminatedElements
        {
            get
            {
                // Lazy enumeration; each call walks all geometries again, so counting it and then
                // iterating costs two passes.
                foreach (var illuminatedGeometry in _illuminatedGeometries)
                {
                    foreach (var element in illuminatedGeometry.SurfaceElements)
                    {
                        yield return element;
                    }
                }
            }
        }

        /// <summary>
        /// A delegate that takes a LuminescentGeometry and returns some arbitrary information for exception reporting
        /// </summary>
        public Func<LuminescentGeometry, string> GetExceptionInfoMethod { get; set; }

        /// <summary>
        /// The progress reporter
        /// </summary>
        public Func<double, string, bool> ProgressReporter { get; set; }

        /// <summary>
        /// The tolerance
        /// </summary>
        public double Tolerance { get; private set; }

        /// <summary>
        /// The iterations count
        /// </summary>
        public uint Iterations { get; private set; }

        /// <summary>
        /// The minimal accepted distance
        /// </summary>
        public double MinAcceptedDistance { get; private set; }

        /// <summary>
        /// A value controling when to end the luminous intensity computation
        /// </summary>
        public double IlluminanceTolerance = 0.05;

        #region radiosity general compute.

        /// <summary>
        /// Computes the radiosity
        /// </summary>
        /// <returns>True if successful, false otherwise</returns>
        public bool Compute()
        {
            // Values must be cleared first because the passes read each element's previous
            // results; clearing also marks the min/max values stale.
            ClearIlluminationValues();

            int elementsCount = IlluminatedElements.Count();
           
           
            if (Iterations > 0)
            {
                // Cache size is estimated from the element count before any pass so a single
                // allocation covers every reflected iteration.
                InitCache(elementsCount);
            }

            // One step per element per pass: direct plus Iterations reflected passes together
            // reach 100. Example: 50 elements and 1 iteration give 100 / 100 = 1 per element.
            double progressStep = 100.0 / (elementsCount * (Iterations + 1));
            double progress = ComputeDirectIllumination(IlluminatedElements, progressStep);

            // A negative progress value is the cancellation signal from the direct pass.
            if (progress < 0)
            {
                return false;
            }

            for (int i=0; i<Iterations; i++)
            {
                if (!ComputeReflectedIllumination(IlluminatedElements, ref progress, progressStep))
                {
                    // The cache is dropped on cancellation too, so its memory is not held until
                    // the next run.
                    ClearCache();
                    return false;
                }
            }

            ClearCache();

            return true;
        }

        #region cache helpers

        void CacheViewFactor(IlluminatedElement element1, IlluminatedElement element2, double value)
        {
            // Once MaxCacheCount entries are reached, later view factors are computed each time
            // but not stored.
            if (_viewFactorCache == null || _viewFactorCache.Count >= MaxCacheCount)
            {
                return;
            }

            var key = new IlluminatedElement.CacheKey(element1, element2);
            // The first stored value for a pair is kept; a later value for the same key never
            // overwrites it.
            if (!_viewFactorCache.ContainsKey(key))
            {
                _viewFactorCache[key] = value;
            }
        }

        double GetCachedViewFactor(IlluminatedElement element1, IlluminatedElement element2)
        {
            if (_viewFactorCache == null)
            {
                // -1 means "not cached"; a view factor is never negative, so it cannot clash with
                // a real value.
                return -1;
            }

            double value;
            IlluminatedElement.CacheKey key = new IlluminatedElement.CacheKey(element1, element2);
            if (_viewFactorCache.TryGetValue(key, out value))
            {
                return value;
            }

            return -1;
        }
        #endregion

        #endregion

        #region manual iteration

        /// <summary>
        /// Gets illumination of evaluation points directly
        /// </summary>
        /// <param name="points">The evaluation points</param>
        /// <returns>True if ok, false if canceled</returns>
        /// <remarks>Note: break of iteration counter should occur after calling this method</remarks>
        public bool GetIllumination(IEnumerable<IEvaluationPoint> points)
        {
            int elementsCount = points.Count();
            // Progress is split into two halves, direct and one reflected pass, even when no
            // reflected pass runs, so progress then stops at 50.
            double progressStep = 100.0 / (elementsCount * 2);

            double progress = ComputeDirectIllumination(points, progressStep);

            if (progress < 0)
            {
                return false;
            }

            // Only one reflected pass is made for evaluation points, whatever the iteration count.
            if (Iterations > 0 && !ComputeReflectedIllumination(points, ref progress, progressStep))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region view factor computation

        /// <summary>
        /// Computes a view factor between an illuminated element and an evaluation point
        /// </summary>
        public double ViewFactor(ISurfaceElement s1, IPlanarEvaluationPoint s2)
        {
            return ViewFactor(s1, s2.Position, s2.Normal);
        }

        /// <summary>
        /// Computes a view factor between two illuminated elements
        /// </summary>
        /// <param name="element1"></param>
        /// <param name="element2"></param>
        /// <param name="ommitedNodes">Ommited nodes in the ocluders hit test</param>
        /// <returns></returns>
        public double ViewFactor(IlluminatedElement element1, IlluminatedElement element2, IEnumerable<ISceneNode<Vector3>> ommitedNodes = null)
        {
            var value = GetCachedViewFactor(element1, element2);

            // A cached 0 is a real result (occluded or facing away) and is returned without
            // recomputing.
            if (value < 0)
            {
                // Only element1's area enters the value, so the factor depends on pair order; the
                // cache key is built from the same ordered pair.
                value = ViewFactor(element1, element2.Position, element2.Normal, ommitedNodes);

                // cache
                CacheViewFactor(element1, element2, value);
            }

            return value;
        }

        /// <summary>
        /// Computes a view factor between a surfece element and a position with a normal
        /// </summary>
        /// <param name="s1">Illuminated surface element</param>
        /// <param name="s2Position">Position of second surface</param>
        /// <param name="s2Normal">Normal of second surface</param>
        /// <param name="ommitedNodes">Ommited nodes in the ocluders hit test</param>
        /// <returns></returns>           
        public double ViewFactor(ISurfaceElement s1, Vector3 s2Position, Vector3? s2Normal = null, IEnumerable<ISceneNode<Vector3>> ommitedNodes = null)
        {
            Vector3 direction = s2Position - s1.Position;
            double distanceSquared = direction.NormSquared;

            // if too close, return
            if (distanceSquared >= MinAcceptedDistance * MinAcceptedDistance)
            {
                direction.Normalize();
                Vector3 normal = s1.Normal;
                double cos1 = normal.DotProduct(direction);

                // cos1 <= 0 means the target is behind the emitting element, so it contributes
                // nothing.
                if (cos1 > 0)
                {
                    double cos2;
                    if (s2Normal.HasValue)
                    {
                        cos2 = s2Normal.Value.DotProduct(-direction);
                    }
                    else
                    {
                        // Without a normal the receiver is taken as facing the element, as for a
                        // spherical point.
                        cos2 = 1.0;
                    }

                    if (cos2 <= 0)
                    {
                        // the element cannot see the evaluation point
                        return 0.0;
                    }

                    // Occlusion is tested last because it is the most costly step and is needed
                    // only when both faces see each other.
                    if (!AreOcluded(s1.Position, s2Position, direction, ommitedNodes))
                    {
                        // value is scaled element to a geometry of known area illuminated by the element
                        return cos1 * cos2 * s1.Area / (AngleHelper.PI * distanceSquared);
                    }
                }
            }

            return 0.0;
        }
        #endregion

        #region direct illumination computation

        /// <summary>
        /// Computes a clean luminous intensity for given direction 
        /// </summary>
        /// <param name="light">The luminescent geometry</param>
        /// <param name="element">The luminescent element</param>
        /// <param name="position">Position for which the clean luminance is computed</param>
        /// <returns></returns>
        public double CleanLuminousIntensity(LuminescentGeometry light, LuminescentElement element, Vector3 position)
        {
            var dirToPosition = position - element.Position;
            return CleanLuminousIntensity(light, dirToPosition.Normalized, element.AreaFraction);
        }

        /// <summary>
        /// Computes a clean luminous intensity for given direction 
        /// </summary>
        /// <param name="light">The luminescent geometry</param>
        /// <param name="direction">The normalized direction from element to desired position</param>
        /// <param name="lightFrac">The luminescent element's area [0-1]</param>
        /// <returns></returns>
        public double CleanLuminousIntensity(LuminescentGeometry light, Vector3 direction, double lightFrac)
        {
            // Polar angle of the direction from the optical axis, used as the second curve
            // coordinate.
            var gamma = light.OpticalAxis.AngleNormalized(direction);
            // The cross product with the optical axis gives a vector normal to the plane holding
            // both, whose angle to C90 fixes the azimuth; it is normalized for AngleNormalized.
            Vector3 planeNormal = direction.CrossProduct(light.OpticalAxis);
            var cAngle = light.C90.AngleNormalized(planeNormal.Normalized);

            //c90 cross light optical axis gives gamma=0
            var dirProd = light.C90.CrossProduct(planeNormal);

            //determine plane of light optical axis rotation
            if (dirProd.DotProduct(light.OpticalAxis) > 0)
            {
                // An angle from AngleNormalized covers only 0 to pi, so the sign test mirrors the
                // other half-turn to give a full 0 to 2 pi azimuth.
                cAngle = AngleHelper.PITwo - cAngle;
            }


            double I = 0;
            try
            {
                I = light.LuminousCharacteristic.Evaluate(cAngle, gamma);
            }
            catch (Exception exc)
            {
                // We pass any extra information to the target, that formats the error here
                if (GetExceptionInfoMethod != null)
                {
                    // The inner exception is kept as the cause and the callback text becomes the
                    // message; with no callback the original is rethrown with its stack.
                    throw new InvalidOperationException(GetExceptionInfoMethod(light), exc);
                }
                else
                {
                    throw;
                }
            }
            //when the target is blind to the light, do not compute it at all
            if (I <= 0)
            {
                // Non-positive curve values give no light, so negative samples never subtract
                // illumination.
                return 0;
            }

            //scale for light radiant flux
            I *= light.TotalFlux * lightFrac;
            return I;
        }

        /// <summary>
        /// Computes a value of a direct illumination for given surface and light
        /// </summary>
        public double CleanLightIlluminance(LuminescentGeometry light, LuminescentElement luminaire, IPlanarEvaluationPoint surface)
        {
            return CleanLightIlluminance(light, luminaire, surface.Position, surface.Normal);
        }

        /// <summary>
        /// Computes a value of a direct illumination for given suface and light
        /// </summary>
        public double CleanLightIlluminance(LuminescentGeometry light, LuminescentElement element, Vector3 surfacePosition, Vector3? surfaceNormal = null)
        {
            //compute direction from luminare to target evaluation point (and its distance from it)
            Vector3 direction = surfacePosition - element.Position;
            double squaredDistanceToObject = direction.NormSquared;
            // A zero distance divides by zero here, before the distance check below rejects the
            // point.
            direction /= System.Math.Sqrt(squaredDistanceToObject);

            //when the target is too close to the light, do not compute it at all
            if (squaredDistanceToObject < MinAcceptedDistance * MinAcceptedDistance)
            {
                return 0;
            }

            //cosine between target normal and a direction TO element (minus direction)
            double cos2;
            if (surfaceNormal.HasValue)
            {
                cos2 = surfaceNormal.Value.DotProduct(-direction);

                //when the target is blind to the light, do not compute it at all
                if (cos2 <= 0)
                {
                    return 0;
                }
            }
            else
            {
                cos2 = 1.0;
            }

            //compute basic luminous intensity, before computing the influence to the target point
            double intensity = CleanLuminousIntensity(light, direction, element.AreaFraction) * cos2 / squaredDistanceToObject;

            //if this value of intensity is so low, do not compute it at all
            if (intensity < IlluminanceTolerance)
            {
                return 0;
            }

            //when the light is occluded, the target gets nothing from it
            if (AreOcluded(element.Position, surfacePosition, direction, light.Node.ToEnumerable()))
            {
                return 0;
            }

            return intensity;
        }
        #endregion

        #region helpers
        /// <summary>
        /// Applies illumination to the geometry's meshes
        /// </summary>
        public void ApplyLightValuesToMeshes()
        {
            foreach (var illuminatedGeometry in _illuminatedGeometries)
            {
                illuminatedGeometry.ApplyToMesh();
            }
        }

        /// <summary>
        /// Releases all resources
        /// </summary>
        public void Dispose()
        {
            // Only references are dropped; a later compute or min/max read on this instance fails
            // on the nulls.
            _illuminatedGeometries = null;
            _luminescentGeometries = null;
            _bvh = null;
        }

        /// <summary>
        /// Performs a full update of the minimal and maximal illuminance values
        /// </summary>
        public void UpdateMinMaxIllumination()
        {
            var max = double.MinValue;
            var min = double.MaxValue;
            foreach (var element in IlluminatedElements)
            {
                var illuminance = element.Illumination;
                // Extremes are taken from the components chosen by absolute size, then compared by
                // signed value.
                var minComp = illuminance[illuminance.AbsMinComponentIndex];
                var maxComp = illuminance[illuminance.AbsMaxComponentIndex];

                if (maxComp > max)
                {
                    max = maxComp;
                }

                if (minComp < min)
                {
                    min = minComp;
                }
            }

            _minIllumination = min;
            // With no elements, min stays double.MaxValue and max stays double.MinValue instead of
            // NaN, so no recompute follows.
            _maxIllumination = max;
        }

        /// <summary>
        /// Performs a full update of the minimal and maximal brightness values
        /// </summary>
        public void UpdateMinMaxBrightness()
        {
            var max = double.MinValue;
            var min = double.MaxValue;

            foreach (var element in IlluminatedElements)
            {
                var brightness = element.Illumination.Product(element.Geometry.Material.ReflectanceSpectrum);
                var minComp = brightness.AbsMinComponent;
                var maxComp = brightness.AbsMaxComponent;

                if (maxComp > max)
                {
                    max = maxComp;
                }

                if (minComp < min)
                {
                    min = minComp;
                }
            }

            _minBrightness = min;
            _maxBrightness = max;
        }
        #endregion

        #region private data

        IList<IlluminatedGeometry> _illuminatedGeometries;
        IList<LuminescentGeometry> _luminescentGeometries;
        double _minBrightness = double.NaN;
        double _maxBrightness = double.NaN;
        double _minIllumination = double.NaN;
        double _maxIllumination = double.NaN;
        BoundingVolumeHierarchy<ISceneNode<Vector3>> _bvh;
        Dictionary<IlluminatedElement.CacheKey, double> _viewFactorCache;

        #endregion

        #region serialization
        /// <summary>
        /// Serializes the object
        /// </summary>
        /// <param name="data">The serialization data</param>
        public void Serialize(ISerializationData data)
        {
            data.AddArray(IlluminatedGeometries, "IlluminatedGeometries");
            data.AddArray(LuminescentGeometries, "LuminescentGeometries");
            // The BVH is stored whole, so a restored instance needs no scene to rebuild it; the
            // cache, callbacks and tolerances other than these three are not stored.
            data.AddReferenceType(_bvh, "_bvh");
            data.AddValueType(Tolerance, "Tolerance");
            data.AddValueType(Iterations, "Iterations");
            data.AddValueType(MinAcceptedDistance, "MinAcceptedDistance");
        }

        /// <summary>
        /// A custom deserialization activator implementing the IObjectActivator
        /// </summary>
        public class Activator : IObjectActivator
        {
            /// <summary>
            /// Gets a value indicating that the class is able to fill its properties
            /// </summary>
            public bool CanFillProperties
            {
                get { return true; }
            }

            /// <summary>
            /// Creates an object of type Radiosity
            /// </summary>
            /// <param name="data">The data to be used</param>
            /// <returns>An instance of type Radiosity</returns>
            public object CreateObject(IDeserializationData data)
            {
                // The empty instance is completed by FillProperties; it cannot be used before that
                // runs.
                return new Radiosity();
            }

            /// <summary>
            /// Fills properties of a Radiosity object instance
            /// </summary>
            /// <param name="data">The data to be used</param>
            /// <param name="item">The object instance</param>
            public void FillProperties(IDeserializationData data, object item)
            {
                Radiosity radiosity = item as Radiosity;

                radiosity._bvh = data.GetPropertyValue<BoundingVolumeHierarchy<ISceneNode<Vector3>>>("_bvh", null);
                radiosity._illuminatedGeometries = data.GetPropertyValue<IList<IlluminatedGeometry>>("IlluminatedGeometries", null);
                radiosity._luminescentGeometries = data.GetPropertyValue<IList<LuminescentGeometry>>("LuminescentGeometries", null);
                // Missing values restore as 0; with MinAcceptedDistance 0 no target is rejected as
                // too close.
                radiosity.Tolerance = data.GetPropertyValue<double>("Tolerance", 0);
                radiosity.Iterations = data.GetPropertyValue<uint>("Iterations", 0);
                radiosity.MinAcceptedDistance = data.GetPropertyValue<double>("MinAcceptedDistance", 0);
            }
        }

        #endregion

        #region private helpers
        void InvalidateMinMaxValues()
        {
            _minIllumination = double.NaN;
            _maxIllumination = double.NaN;
            _minBrightness = double.NaN;
            _maxBrightness = double.NaN;
        }

        void ClearIlluminationValues()
        {
            InvalidateMinMaxValues();

            // clear
            foreach (var item in _illuminatedGeometries)
            {
                item.ClearIlluminationValues();
            }
        }

        double ComputeDirectIllumination(IEnumerable<IEvaluationPoint> evaluationPoints, double progressStep)
        {
            double progress = 0;

            foreach (IEvaluationPoint item in evaluationPoints)
            {
                item.UpdateDirectIllumination(this);
                progress += progressStep;

                // A false return from the reporter stops the pass immediately; elements after it
                // keep their cleared values.
                if (ProgressReporter != null && !ProgressReporter(progress, Resources.RadiosityDirectIllumination))
                {
                    return -1;
                }
            }

            return progress;
        }

        bool ComputeReflectedIllumination(IEnumerable<IEvaluationPoint> evaluationPoints, ref double progress, double progressStep)
        {
            foreach (var item in evaluationPoints)
            {
                item.UpdateReflectedIllumination(this);

                progress += progressStep;

                if (ProgressReporter != null && !ProgressReporter(progress, Resources.RadiosityReflectedIllumination))
                {
                    return false;
                }
            }

            return true;
        }

        bool AreOcluded(Vector3 p1, Vector3 p2, Vector3 normalizedDirection, IEnumerable<ISceneNode<Vector3>> ommitedNodes = null)
        {
            // The segment is shortened by twice the tolerance at both ends so the emitting and
            // receiving surfaces do not count as occluders.
            var currentLine = new Line(p1 + (normalizedDirection * 2 * Tolerance), p2 - (normalizedDirection * 2 * Tolerance));

            IEnumerable<ISceneNode<Vector3>> nodes = null;

            if (ommitedNodes.IsNullOrEmpty())
            {
                // The BVH returns candidates by bounding volume only; each is confirmed with an
                // exact test below.
                nodes = _bvh.Intersectables(currentLine, Tolerance);
            }
            else
            {
                nodes = _bvh.Intersectables(currentLine, Tolerance).Except(ommitedNodes);
            }

            foreach (var item in nodes)
            {
                ILineIntersectable<Vector3> intersectable = item as ILineIntersectable<Vector3>;
                // The cheaper global box test runs before the exact intersection, and nodes that
                // cannot be intersected never occlude.
                if (intersectable != null && item.GlobalBoundingBox.Intersects(currentLine, Tolerance) &&
                    intersectable.Intersect(currentLine, Tolerance))
                {
                    return true;
                }
            }

            return false;
        }

        void InitCache(int elementsCount)
        {
            // number of simple elements
            long n = elementsCount;

            // number of elements to be cached (sum of a series)
            long cachedElem = (n * (n + 1)) / 2;

            // clamp to MaxCacheCount
            int maxCacheCount = cachedElem < MaxCacheCount ? (int)cachedElem : MaxCacheCount;

            ClearCache();

            // On OutOfMemoryException the capacity is halved and retried; MaxCacheCount shrinks
            // too, so the store limit matches what was allocated.
            while (_viewFactorCache == null)
            {
                try
                {
                    _viewFactorCache = new Dictionary<IlluminatedElement.CacheKey, double>(maxCacheCount);
                }
                catch (OutOfMemoryException)
                {
                    maxCacheCount /= 2;

                    MaxCacheCount = maxCacheCount;

                    // At zero capacity the loop stops with a null cache, and the computation runs
                    // uncached.
                    if (maxCacheCount == 0) break;
                }
            }
        }

        void ClearCache()
        {
            if (_viewFactorCache != null)
            {
                _viewFactorCache = null;
                // A full collection is forced so the large dictionary is freed at once rather than
                // at some later collection.
                System.GC.Collect();
            }
        }

        static bool HitTestPredicate(ISceneNode<Vector3> sceneNode)
        {
            // Only geometry nodes can occlude; nodes carrying a luminous characteristic are lights
            // and are left out.
            return sceneNode is IGeometryNode<Vector3> && (sceneNode as IGeometryNode<Vector3>).LuminousCharacteristic() == null;
        }
        #endregion
    }
}
