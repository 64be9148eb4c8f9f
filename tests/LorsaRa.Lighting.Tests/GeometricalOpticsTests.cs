/*
 * Tests ray casting and ray tracing over illumination materials, and the refraction and Fresnel
 * helpers they use. The scenes are 2 x 2 plates built by Plate. RedBehindGlass puts an opaque red
 * plate at z = 0 under a white plate at z = 1 with refractive index 1.5 and shininess 1.0, so a
 * ray coming down from +Z meets the white plate first. A cast returns only the nearest surface's
 * colour or the background. A trace adds what lies behind.
 */
using System;
using LorsaRa.Common.Colors;
using LorsaRa.Lighting.GeometricalOptics;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Geometries;
using LorsaRa.Modelling.Scene.Nodes;
using Xunit;

namespace LorsaRa.Lighting.Tests
{
    public class GeometricalOpticsTests
    {
        /// <summary>
        /// Each channel differs, so a result can be told apart from any plate colour.
        /// </summary>
        static readonly ColorScRGB Background = new ColorScRGB(0.1f, 0.2f, 0.3f);

        /// <summary>
        /// A plate of 2 x 2 at height z facing +Z.
        /// </summary>
        static GeometryNode Plate(double z, IlluminationMaterial material)
        {
            // The rectangle is a corner plus two edge vectors, covering x and y in [-1, 1]. Its
            // normal follows first edge times second edge: (2, 0, 0) x (0, 2, 0) points along +Z.
            return new GeometryNode(new Rectangle(new Vector3(-1, -1, z), new Vector3(2, 0, 0), new Vector3(0, 2, 0)), material);
        }

        /// <summary>
        /// A red plate behind a glass plate, both facing the viewer on +Z.
        /// </summary>
        static GroupNode<Vector3> RedBehindGlass()
        {
            var root = new GroupNode<Vector3>();
            root.Add(Plate(0, new IlluminationMaterial(new ColorScRGB(1, 0, 0), null, 1.0, 0.0)));
            root.Add(Plate(1, new IlluminationMaterial(new ColorScRGB(1, 1, 1), null, 1.5, 1.0)));
            return root;
        }

        static void AssertColor(double r, double g, double b, ColorScRGB color)
        {
            Assert.Equal(r, color.R, 4);
            Assert.Equal(g, color.G, 4);
            Assert.Equal(b, color.B, 4);
        }

        [Fact]
        public void RayCastSeesTheNearestSurfaceOrTheBackground()
        {
            var cast = new IlluminatedRayCast(RedBehindGlass()) { BackgroundColor = Background };

            // Straight down through the centre, the nearest surface is the white plate at z = 1,
            // so the cast shows white and ignores the red plate beneath.
            AssertColor(1, 1, 1, cast.Traverse(new Ray(new Vector3(0, 0, 5), new Vector3(0, 0, -1))));
            // At x = y = 5 the ray misses both plates, so the cast returns the background
            // unchanged.
            AssertColor(0.1, 0.2, 0.3, cast.Traverse(new Ray(new Vector3(5, 5, 5), new Vector3(0, 0, -1))));
        }

        [Fact]
        public void RayTraceAddsWhatIsRefractedThroughGlass()
        {
            var trace = new IlluminatedRayTrace(RedBehindGlass()) { BackgroundColor = Background };

            // Red reads 1.96, which is the white plate's 1 plus 1 - 0.04 of the red plate seen
            // through it. Here 0.04 is the Fresnel part reflected at normal incidence, as tested
            // below. Green and blue get nothing from behind.
            AssertColor(1.96, 1, 1, trace.Traverse(new Ray(new Vector3(0, 0, 5), new Vector3(0, 0, -1))));
        }

        [Fact]
        public void RefractionVectorFollowsSnellsLaw()
        {
            var normal = new Vector3(0, 0, 1);
            // At normal incidence the refracted ray keeps its direction, whatever the two indices
            // are.
            var straight = GeometricalOptics.Helper.RefractionVector(new Vector3(0, 0, -1), normal, 1.0, 1.5);
            Assert.Equal(new Vector3(0, 0, -1), straight);

            var oblique = GeometricalOptics.Helper.RefractionVector(new Vector3(1, 0, -1).Normalized, normal, 1.0, 1.5);
            Assert.Equal(1.0, System.Math.Sqrt(oblique.NormSquared), 9);
            // Snell's law: sin 45 degrees / 1.5 = 0.471, and asin 0.471 = 28.1 degrees from the
            // inward normal. The positive X component shows the ray bends toward the normal
            // without crossing it.
            Assert.Equal(28.1, oblique.AngleNormalized(-normal) * 180 / System.Math.PI, 1);
            Assert.True(oblique.X1 > 0);
        }

        [Fact]
        public void FresnelOnTheFrontFaceGivesThePartReflected()
        {
            var front = new Vector3(0, 0, -1);
            var normal = new Vector3(0, 0, 1);

            // At normal incidence the reflected part is ((1.5 - 1) / (1.5 + 1))^2 = 0.04. Equal
            // indices reflect nothing.
            Assert.Equal(0.04, GeometricalOptics.Helper.Fresnell(front, normal, 1.0, 1.5), 9);
            Assert.Equal(0.0, GeometricalOptics.Helper.Fresnell(front, normal, 1.0, 1.0), 9);
        }

        [Fact]
        public void RayLeavingGlassBends()
        {
            // Inside glass below the plate z = 0, a ray at 30 degrees leaves at 48.6 degrees: at
            // z = 1 it is 1.13 off the axis, where a green target lies (a straight ray is 0.58 off).
            var root = new GroupNode<Vector3>();
            root.Add(Plate(0, new IlluminationMaterial(new ColorScRGB(1, 1, 1), null, 1.5, 1.0)));
            // The green target covers x in [0.9, 1.4] at z = 1. It catches the bent ray at 1.13
            // but not a straight one at 0.58.
            root.Add(new GeometryNode(new Rectangle(new Vector3(0.9, -1, 1), new Vector3(0.5, 0, 0), new Vector3(0, 2, 0)),
                new IlluminationMaterial(new ColorScRGB(0, 1, 0), null)));
            var trace = new IlluminatedRayTrace(root, 1.0, 1.5);

            // The ray starts at x = -tan 30 degrees, z = -1, heading along (sin 30, 0, cos 30), so
            // it meets the plate at the axis. Leaving, sin 30 x 1.5 = 0.75 gives 48.6 degrees.
            var color = trace.Traverse(new Ray(new Vector3(-System.Math.Tan(System.Math.PI / 6), 0, -1), new Vector3(0.5, 0, System.Math.Sqrt(0.75))));

            // Green above 1.5 needs the target's light on top of the white plate's own 1, so the
            // bent ray must have reached the target.
            Assert.True(color.G > 1.5, color.ToString());
        }

        [Fact]
        public void TraceGivesTheDefaultColourForANodeWithoutIlluminationMaterial()
        {
            var root = new GroupNode<Vector3>();
            root.Add(new GeometryNode(new Rectangle(new Vector3(-1, -1, 0), new Vector3(2, 0, 0), new Vector3(0, 2, 0)), null));
            var trace = new IlluminatedRayTrace(root) { BackgroundColor = Background };

            // A node with no material gives black rather than the background, so the hit still
            // counts.
            AssertColor(0, 0, 0, trace.Traverse(new Ray(new Vector3(0, 0, 5), new Vector3(0, 0, -1))));
        }
    }
}
