/*
 * Tests for surface smoothing on a computed radiosity floor. The helper runs the full compute,
 * then rewrites the floor's illumination channel so that a single edge point is bright. Each test
 * then calls Smooth with a limit and checks the split count, the mesh connectivity or a second
 * compute.
 */
using System.Linq;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using Xunit;

namespace LorsaRa.Lighting.Tests
{
    public class SmoothingTests
    {
        /// <summary>
        /// Computes the scene, then makes the floor's point illuminance zero but at (-2, 0, -1), a
        /// point on the floor's edge shared by two neighbouring faces, where it is 10 per component.
        /// </summary>
        static PolygonMesh ComputeWithOneBrightPoint(RadiosityScene scene, out Radiosity.Radiosity radiosity)
        {
            radiosity = scene.Radiosity();
            radiosity.Compute();
            radiosity.ApplyLightValuesToMeshes();
            var mesh = scene.Floor.IlluminatedMesh();
            var channel = mesh.PointsChannel<Vector3>("Illumination");
            for (int i = 0; i < channel.Data.Count; i++)
                channel.Data[i] = Vector3.Zero;
            int bright = mesh.Points.IndexOf(new Vector3(-2, 0, -1));
            channel.Data[bright] = new Vector3(10, 10, 10);
            // The bright point must belong to exactly two faces, so that those two neighbours are
            // the only faces whose corner sums differ.
            Assert.Equal(2, mesh.ChildrenIndexes.Count(p => p.Data.Contains(bright)));
            return mesh;
        }

        [Fact]
        public void NeighbouringFacesOverTheLimitBothSplit()
        {
            var scene = new RadiosityScene();
            ComputeWithOneBrightPoint(scene, out var radiosity);
            var floor = scene.Illuminated[0];

            var added = floor.Smooth(1.0).ToList();

            // Under a limit of 1.0 both neighbours split, giving eight new elements in total.
            Assert.Equal(8, added.Count);
            // The floor starts with sixteen elements; the two split faces are removed and their
            // eight children are added, giving twenty-two.
            Assert.Equal(16 - 2 + 8, floor.SurfaceElements.Count());

            // The two faces' corner sums differ by 30, under the limit of 3 * 11.
            var under = new RadiosityScene();
            ComputeWithOneBrightPoint(under, out radiosity);
            Assert.Empty(under.Illuminated[0].Smooth(11.0));
        }

        [Fact]
        public void SplittingLeavesNoTJunction()
        {
            var scene = new RadiosityScene();
            var mesh = ComputeWithOneBrightPoint(scene, out var radiosity);

            scene.Illuminated[0].Smooth(1.0).ToList();

            var used = mesh.ChildrenIndexes.SelectMany(p => p.Data).Distinct().Select(i => mesh.Points[i]).ToList();
            // Exactly three faces end up with five corners after the splits.
            Assert.Equal(3, mesh.ChildrenIndexes.Count(p => p.Data.Count == 5));
            // The two splits share an edge midpoint; the points channel grows by the points added.
            Assert.Equal(mesh.Points.Count, mesh.PointsChannel<Vector3>("Illumination").Data.Count);
            foreach (var face in mesh.ChildrenIndexes)
            {
                for (int k = 0; k < face.Data.Count; k++)
                {
                    Vector3 a = mesh.Points[face.Data[k]], b = mesh.Points[face.Data[(k + 1) % face.Data.Count]];
                    // A used point that is collinear with edge a-b and lies strictly between its
                    // ends would be a T-junction; the tolerances keep the endpoints themselves
                    // from matching.
                    Assert.DoesNotContain(used, p => (p - a).CrossProduct(b - a).NormSquared < 1e-18
                        && (p - a).DotProduct(b - a) > 1e-9 && (p - b).DotProduct(a - b) > 1e-9);
                }
            }
        }

        [Fact]
        public void ASecondComputeLightsTheNewElements()
        {
            var scene = new RadiosityScene();
            ComputeWithOneBrightPoint(scene, out var radiosity);
            var added = scene.Illuminated[0].Smooth(1.0).ToList();

            // After the new elements are added, the second Compute must report success.
            Assert.True(radiosity.Compute());

            Assert.All(added, e => Assert.True(e.DirectIllumination.X1 > 1));
            // Each added element must have an area of 0.25, checked to nine decimal places.
            Assert.All(added, e => Assert.Equal(0.25, e.Area, 9));
        }
    }
}
