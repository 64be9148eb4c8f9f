/*
 * Represents a surface patch for a radiosity solution, with an area, a position, a normal and an
 * owning geometry. The nested Activator rebuilds a patch from serialized "Area", "Position",
 * "Normal" and "Geometry" values, which Serialize writes under the same names.
 * UpdateReflectedIllumination gathers light from the patches of every geometry, weighting each by
 * its view factor to this patch. CacheKey pairs two patches so that the order of the pair does not
 * matter.
 */
using System;

using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Geometries;
using LorsaRa.Common.XML;

namespace LorsaRa.Lighting.Radiosity
{
    public class IlluminatedElement : PlanarEvaluationPoint, ISurfaceElement
    {
        public class Activator : PlanarEvaluationPoint.Activator
        {
            /// <summary>
            /// A property that was not serialized falls back to the default given here, such as an
            /// area of zero.
            /// </summary>
            public override object CreateObject(IDeserializationData data)
                {
                    return new IlluminatedElement(
                        data.GetPropertyValue<double>("Area", 0.0),
                        data.GetPropertyValue<Vector3>("Position", new Vector3()),
                        data.GetPropertyValue<Vector3>("Normal", new Vector3()),
                        data.GetPropertyValue<IlluminatedGeometry>("Geometry", null));
                }
        }

        /// <summary>
        /// The base point gets the geometry's FinalReductionFactor, which
        /// UpdateReflectedIllumination later uses as a clamp test.
        /// </summary>
        public IlluminatedElement(double area, Vector3 position, Vector3 normal, IlluminatedGeometry geometry)
            : base(null, position, normal, geometry.FinalReductionFactor)
        {
            _area = area;
            _geometry = geometry;
        }

        public IlluminatedGeometry Geometry { get { return _geometry; } }
        public double Area { get { return _area; } }
        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.AddValueType<double>(Area, "Area");
            data.AddReferenceType<IlluminatedGeometry>(Geometry, "Geometry");
        }

        /// <summary>
        /// Both sums are reset first, so each call recomputes them from the current illumination of
        /// every patch.
        /// </summary>
        public override void UpdateReflectedIllumination(Radiosity radiosity)
        {
            ReflectedIllumination = Vector3.Zero;
            CleanReflectedIllumination = Vector3.Zero;

            foreach (IlluminatedGeometry geometry in radiosity.IlluminatedGeometries)
            {
                Vector3 reflectedIllumination = Vector3.Zero;
                Vector3 cleanIllumination = Vector3.Zero;

                ISceneNode<Vector3>[] exclude = null;
                // If a geometry is not self-intersecting, its own node is excluded when computing
                // view factors to its patches.
                if (!geometry.SelfIntersect)
                {
                    exclude = new ISceneNode<Vector3>[] { geometry.Node } ;
                }

                foreach (IlluminatedElement element in geometry.SurfaceElements)
                {
                    double vf = radiosity.ViewFactor(element, this, exclude);

                    // View factors of 1e-20 or less are skipped.
                    if (vf > 1e-20)
                    {
                        cleanIllumination += element.CleanIllumination.Product(vf);
                        reflectedIllumination += element.Illumination.Product(vf);
                    }
                }
                // The reflected sum is tinted by reflectance and scaled by the geometry's
                // ReductionFactor. The clean sum gets reflectance only.
                ReflectedIllumination += reflectedIllumination.Product(geometry.Material.ReflectanceSpectrum).Product(geometry.ReductionFactor);
                CleanReflectedIllumination += cleanIllumination.Product(geometry.Material.ReflectanceSpectrum);
            }
            
            // When the factor is within [0,1], the reflected value is replaced by the scaled clean
            // value. For example, clean (0.4,0.2,0.1) with a factor of 0.5 gives (0.2,0.1,0.05).
            if (FinalReductionFactor >= 0 && FinalReductionFactor <= 1.0)
            {
                ReflectedIllumination = CleanReflectedIllumination * FinalReductionFactor;
            }
        }

        public struct CacheKey
        {
            private IlluminatedElement _e1;

            private IlluminatedElement _e2;

            public CacheKey(IlluminatedElement e1, IlluminatedElement e2)
            {
                _e1 = e1;
                _e2 = e2;
            }

            /// <summary>
            /// XOR is symmetric, so (a,b) and (b,a) hash alike, which matches Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return _e1.GetHashCode() ^ _e2.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (!(obj is CacheKey))
                {
                    return false;
                }
                CacheKey key = (CacheKey)obj;

                // Patches are matched by identity, in either order.
                if ((object.ReferenceEquals(_e1, key._e1) && object.ReferenceEquals(_e2, key._e2))
                   || (object.ReferenceEquals(_e1, key._e2) && object.ReferenceEquals(_e2, key._e1)))
                {
                    return true;
                }
                return false;
            }
        }

        private double _area;
        private IlluminatedGeometry _geometry;
    }
}
