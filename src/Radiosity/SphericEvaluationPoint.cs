/*
 * Computes direct and reflected illumination at a point that has no surface normal, so light from
 * every direction counts fully. Each update overwrites this point's stored values, and all the
 * light, view-factor and occlusion math is delegated to the radiosity object. The reflected pass
 * reads the illumination already stored on the scene's elements, so its result depends on what the
 * earlier direct and reflected passes left there.
 */
namespace LorsaRa.Lighting.Radiosity
{
    using Common;
    using Common.XML;
    using Math.LinearAlgebra;
    using Modelling.Scene.Nodes;

    public class SphericEvaluationPoint : EvaluationPoint
    {
        public SphericEvaluationPoint(ISceneNode<Vector3> node, Vector3 position, double finalReductionFactor)
            : base(node, position, finalReductionFactor)
        {}

        public override void UpdateReflectedIllumination(Radiosity radiosity)
        {
            ReflectedIllumination = Vector3.Zero;
            CleanReflectedIllumination = Vector3.Zero;

            foreach (var geometry in radiosity.IlluminatedGeometries)
            {
                Vector3 gi = Vector3.Zero;
                Vector3 cgi = Vector3.Zero;
                foreach (var element in geometry.SurfaceElements)
                {
                    // No normal is passed, so the point's own cosine term is 1; only the element's
                    // facing, distance and occlusion limit the factor.
                    double vf = radiosity.ViewFactor(element, Position);
                    cgi += element.CleanIllumination.Product(vf);
                    gi += element.Illumination.Product(vf);
                }

                // The clean sum below leaves out the per-geometry ReductionFactor.
                ReflectedIllumination += gi.Product(geometry.Material.ReflectanceSpectrum).Product(geometry.ReductionFactor);
                CleanReflectedIllumination += cgi.Product(geometry.Material.ReflectanceSpectrum);
            }

            // A factor in [0,1] replaces the per-geometry reduced sum with the clean sum scaled
            // once; for example, clean 40 with factor 0.5 gives 20. Any value outside that range
            // keeps the per-geometry result.
            if (FinalReductionFactor >= 0 && FinalReductionFactor <= 1)
            {
                ReflectedIllumination = CleanReflectedIllumination * FinalReductionFactor;
            }

            // Both results are quartered, so 20 becomes 5.
            ReflectedIllumination /= 4;
            CleanReflectedIllumination /= 4;
        }

        public override void UpdateDirectIllumination(Radiosity radiosity)
        {
            double directIlluminance = 0;
            double cleanIlluminance = 0;

            foreach (var light in radiosity.LuminescentGeometries)
            {
                var dist = light.BoundingBox.Position.DistanceSquared(Position);

                // The squared distance from the light's bounding box position selects which
                // elements of the light are summed.
                var surface = light.SurfaceElements(dist);

                double illuminance = 0;
                foreach (var luminaire in surface.SurfaceElements)
                {
                    double currentIlluminance = radiosity.CleanLightIlluminance(light, luminaire, Position);

                    illuminance += currentIlluminance;
                }

                cleanIlluminance += illuminance;
                directIlluminance += illuminance * light.ReductionFactor;
            }

            DirectIllumination = directIlluminance / 4;
            CleanDirectIllumination = cleanIlluminance / 4;
        }
    }
}
