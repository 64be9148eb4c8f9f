/*
 * Checks that a computed radiosity solution can be sampled at free points in the scene. Each test
 * builds the shared scene and calls Compute first, so the surface elements hold light. It then
 * passes planar, spheric or cylindric evaluation points to GetIllumination. That call fills each
 * point's direct, clean reflected and reflected illumination in place, and returns false when the
 * progress reporter asks it to stop.
 */
using System.Collections.Generic;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using Xunit;

namespace LorsaRa.Lighting.Tests
{
    public class EvaluationPointTests
    {
        [Fact]
        public void GetIlluminationGivesPlanarSphericAndCylindricIlluminance()
        {
            var scene = new RadiosityScene();
            var radiosity = scene.Radiosity();
            radiosity.Compute();
            // The planar point lies on the floor under the light's centre and faces up. The last
            // argument of each point is its own reduction factor for reflected light.
            var planar = new PlanarEvaluationPoint(scene.Root, new Vector3(0, 0, 0), new Vector3(0, 1, 0), 1.0);
            var spheric = new SphericEvaluationPoint(scene.Root, new Vector3(0, 1, 0), 1.0);
            var cylindric = new CylindricEvaluationPoint(scene.Root, new Vector3(1, 1, 0), new Vector3(0, 1, 0), 1.0);

            Assert.True(radiosity.GetIllumination(new List<IEvaluationPoint> { planar, spheric, cylindric }));

            Assert.Equal(79.4, planar.DirectIllumination.X1, 1);
            Assert.Equal(79.0, spheric.DirectIllumination.X1, 1);
            Assert.Equal(25.3, cylindric.DirectIllumination.X1, 1);
            // Reflected light is only checked to be present. Its exact value depends on the meshed
            // floor and wall exchanging light.
            Assert.True(spheric.ReflectedIllumination.X1 > 1 && cylindric.ReflectedIllumination.X1 > 1);
        }

        [Fact]
        public void FinalReductionFactorInRangeScalesTheCleanReflectedLight()
        {
            var scene = new RadiosityScene();
            var radiosity = scene.Radiosity();
            radiosity.Compute();
            var half = new SphericEvaluationPoint(scene.Root, new Vector3(0, 1, 0), 0.5);
            var outside = new SphericEvaluationPoint(scene.Root, new Vector3(0, 1, 0), 2.0);

            radiosity.GetIllumination(new List<IEvaluationPoint> { half, outside });

            // 0.5 lies within [0, 1], so it replaces the geometries' factors and halves the
            // unreduced reflected value exactly.
            Assert.Equal(half.CleanReflectedIllumination.X1 * 0.5, half.ReflectedIllumination.X1, 9);
            // Outside [0, 1] the geometries' own reduction factors (1.0 here) apply.
            Assert.Equal(outside.CleanReflectedIllumination.X1, outside.ReflectedIllumination.X1, 9);
            Assert.True(outside.ReflectedIllumination.X1 > 1);
        }

        [Fact]
        public void GetIlluminationIsCancelledByTheReporter()
        {
            var scene = new RadiosityScene();
            var radiosity = scene.Radiosity();
            radiosity.Compute();
            // This reporter answers false to every report. GetIllumination then stops and returns
            // false, even though Compute finished.
            radiosity.ProgressReporter = (progress, text) => false;

            Assert.False(radiosity.GetIllumination(new List<IEvaluationPoint> { new SphericEvaluationPoint(scene.Root, new Vector3(0, 1, 0), 1.0) }));
        }
    }
}
