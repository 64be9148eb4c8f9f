/*
 * Keeps an occluding geometry together with its illumination material and transformation; only the
 * geometry is exposed, and no member here reads the material or the transformation.
 */
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Lighting.Radiosity
{
    public class OcclusionGeometry
    {
        private ITransformation<Vector3, double> _transformation;
        private readonly IGeometry<Vector3> _geometry;
        private IIlluminationMaterial _material;
        public OcclusionGeometry(IGeometry<Vector3> geometry, IIlluminationMaterial material, ITransformation<Vector3, double> transformation)
        {
            _geometry = geometry;
            _material = material;
            _transformation = transformation;
        }
        public IGeometry<Vector3> Geometry { get { return _geometry; } }
    }
}
