/*
 * Tests the radiosity solver on the shared floor, wall and light scene. It checks direct
 * illuminance against a closed form, reflected light from iterations, invariance under a root
 * translation, shadowing, the view factor, cancelling through the reporter, wrapping of light
 * failures, and writing element light back onto mesh points. Each test gets a solver from a
 * RadiosityScene, which also meshes the geometries into elements, and calls Compute before reading
 * element values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Geometries;
using Xunit;

namespace LorsaRa.Lighting.Tests
{
    public class RadiosityTests
    {
        /// <summary>
        /// Direct illuminance at a floor point from the light's four elements (0.1 x 0.1 at height 2):
        /// I(gamma) * area fraction * cos / d^2 with cos(gamma) = cos = 2 / d.
        /// </summary>
        static double Direct(double x, double z)
        {
            double sum = 0;
            foreach (var lx in new[] { -0.05, 0.05 })
                foreach (var lz in new[] { -0.05, 0.05 })
                {
                    double d2 = (x - lx) * (x - lx) + 4 + (z - lz) * (z - lz);
                    // The intensity is I(gamma) = 1000 / pi x 2 / d. The cosine at the floor is
                    // also 2 / d, so the illuminance is 1000 / pi x 4 / d^4, times 0.25 for each
                    // element's share.
                    sum += 1000 / System.Math.PI * 0.25 * 4 / (d2 * d2);
                }
            return sum;
        }

        [Fact]
        public void ComputeGivesDirectAndReflectedIlluminance()
        {
            var scene = new RadiosityScene();
            var texts = new List<string>();
            double last = 0;
            // The reporter records each text and the last progress, and answers true so the run
            // continues. One iteration adds a reflection pass.
            var radiosity = scene.Radiosity(1, (progress, text) => { texts.Add(text); last = progress; return true; });

            Assert.True(radiosity.Compute());

            var element = scene.FloorElementAt(0.5, 0.5);
            Assert.Equal(Direct(0.5, 0.5), element.DirectIllumination.X1, 6);
            // At (0.5, 0.5) the four squared distances are 4.405, 4.505 (twice) and 4.605. With
            // 318.31 / d2^2 each, they sum to 62.78.
            Assert.Equal(62.8, element.DirectIllumination.X1, 1);
            Assert.True(element.ReflectedIllumination.X1 > 0.1);
            // Progress ends at 100, and only two texts appear, one per phase.
            Assert.Equal(100, last, 6);
            Assert.Equal(new[] { "Radiosity - direct illumination", "Radiosity - reflected illumination" }, texts.Distinct());
            // MaxIllumination is the largest element illuminance over all illuminated geometries.
            Assert.Equal(scene.Illuminated.SelectMany(g => g.SurfaceElements).Max(e => e.Illumination.X1), radiosity.MaxIllumination);
            // Brightness is illuminance times the grey reflectance spectrum (0.5, 0.5, 0.5).
            Assert.Equal(radiosity.MaxIllumination / 2, radiosity.MaxBrightness, 9);
            Assert.Equal(radiosity.MinIllumination / 2, radiosity.MinBrightness, 9);

            var direct = new RadiosityScene();
            // Zero iterations compute only direct light. Reflected illumination stays zero and the
            // maximum is lower.
            var directOnly = direct.Radiosity(0);
            Assert.True(directOnly.Compute());
            Assert.Equal(Vector3.Zero, direct.FloorElementAt(0.5, 0.5).ReflectedIllumination);
            Assert.True(directOnly.MaxIllumination < radiosity.MaxIllumination);
        }

        [Fact]
        public void AScenePlacedByATransformationGetsTheSameLight()
        {
            var plain = new RadiosityScene();
            var plainRadiosity = plain.Radiosity();
            plainRadiosity.Compute();
            var lifted = new RadiosityScene(1);
            var liftedRadiosity = lifted.Radiosity();

            Assert.True(liftedRadiosity.Compute());

            // FloorElementAt still finds the element at y = 0, so element positions and their
            // light are in world space despite the root's translation.
            Assert.Equal(plain.FloorElementAt(0.5, 0.5).Illumination.X1, lifted.FloorElementAt(0.5, 0.5).Illumination.X1, 9);
            Assert.Equal(plainRadiosity.MaxIllumination, liftedRadiosity.MaxIllumination, 9);
            Assert.Equal(plainRadiosity.MinIllumination, liftedRadiosity.MinIllumination, 9);
        }

        [Fact]
        public void APlateBetweenLightAndFloorCastsAShadow()
        {
            var scene = new RadiosityScene();
            // This plate with no material lies at y = 1 over x and z in [0, 1], between the light
            // and part of the floor.
            scene.Add(new Rectangle(new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1)), null);
            var radiosity = scene.Radiosity(0);

            radiosity.Compute();

            // Light reaching (0.5, 0.5) crosses y = 1 near (0.25, 0.25), inside the plate, so the
            // point gets no direct light. Light reaching (-0.5, 0.5) passes near x = -0.25 and
            // keeps its full value.
            Assert.Equal(0, scene.FloorElementAt(0.5, 0.5).DirectIllumination.X1);
            Assert.Equal(Direct(-0.5, 0.5), scene.FloorElementAt(-0.5, 0.5).DirectIllumination.X1, 6);
        }

        [Fact]
        public void ElementsCloseTogetherExchangeLight()
        {
            var scene = new RadiosityScene();
            var radiosity = scene.Radiosity();
            var element = scene.FloorElementAt(0.5, 0.5);

            // Facing each other head on at 0.2, both cosines are 1. The factor is 1 / (pi x
            // 0.2^2), about 7.96, with no area term.
            double viewFactor = radiosity.ViewFactor(element, element.Position + new Vector3(0, 0.2, 0), new Vector3(0, -1, 0));

            Assert.Equal(1 / (System.Math.PI * 0.04), viewFactor, 6);
            // At 0.05 the factor is 0. Points that close are cut off instead of getting a growing
            // value.
            Assert.Equal(0, radiosity.ViewFactor(element, element.Position + new Vector3(0, 0.05, 0), new Vector3(0, -1, 0)));
        }

        [Fact]
        public void AReporterAnsweringFalseCancels()
        {
            Assert.False(new RadiosityScene().Radiosity(1, (progress, text) => false).Compute());

            var calls = 0;
            var scene = new RadiosityScene();
            // The 30th report answers false. Compute stops after exactly 30 calls and keeps the
            // direct light set before that.
            Assert.False(scene.Radiosity(1, (progress, text) => ++calls < 30).Compute());
            Assert.Equal(30, calls);
            Assert.True(scene.FloorElementAt(0.5, 0.5).DirectIllumination.X1 > 0);
        }

        /// <summary>
        /// A characteristic that throws on every evaluation, used to see how Compute reports the
        /// failure.
        /// </summary>
        class Failing : IFunction2<double, double>
        {
            public double Evaluate(double c, double gamma)
            {
                throw new ArithmeticException("no value");
            }
        }

        [Fact]
        public void AFailingCharacteristicIsReportedWithTheCallersText()
        {
            var scene = new RadiosityScene();
            scene.Light.SetLuminousCharacteristic(new Failing());
            var radiosity = scene.Radiosity();

            // Without GetExceptionInfoMethod, the ArithmeticException passes through as it is.
            Assert.Throws<ArithmeticException>(() => radiosity.Compute());
            radiosity.GetExceptionInfoMethod = light => "light failed";
            // With the method set, Compute wraps the failure in an InvalidOperationException. Its
            // message is the text returned for the light, and the original is the inner exception.
            var e = Assert.Throws<InvalidOperationException>(() => radiosity.Compute());
            Assert.Equal("light failed", e.Message);
            Assert.IsType<ArithmeticException>(e.InnerException);
        }

        [Fact]
        public void ApplyLightValuesToMeshesAveragesTheFacesAtEachPoint()
        {
            var scene = new RadiosityScene();
            var radiosity = scene.Radiosity();
            var mesh = scene.Floor.IlluminatedMesh();
            // A degenerate face first in the mesh gets no element; each other face keeps its own.
            mesh.ChildrenIndexes.Insert(0, new IndexPolygon(new[] { 0, 1, 0 }));
            radiosity.Compute();

            // Each mesh point gets the mean illumination of the faces around it, written to the
            // Illumination channel.
            radiosity.ApplyLightValuesToMeshes();

            var channel = mesh.PointsChannel<Vector3>("Illumination");
            var elements = scene.Illuminated[0].SurfaceElements.ToList();
            // With unit faces, a point's adjacent face centres lie 0.5 away squared and the next
            // ones 2.5, so 0.6 picks exactly the faces touching the point.
            Vector3 Around(Vector3 point) => elements.Where(e => e.Position.DistanceSquared(point) < 0.6).Aggregate(Vector3.Zero, (a, e) => a + e.Illumination);
            // The origin touches four faces, so its value is their sum over 4. The degenerate face
            // counts toward no average.
            Assert.Equal(Around(Vector3.Zero).X1 / 4, channel.Data[mesh.Points.IndexOf(Vector3.Zero)].X1, 9);
            var corner = new Vector3(-2, 0, -2);
            // A floor corner touches a single face, so it takes that face's value unchanged.
            Assert.Equal(Around(corner).X1, channel.Data[mesh.Points.IndexOf(corner)].X1, 9);
        }
    }
}
