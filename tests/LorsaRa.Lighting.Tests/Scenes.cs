/*
 * Builds the scene the lighting tests share and turns it into a radiosity solver. The constructor
 * puts floor, wall and light nodes under one root group. Radiosity meshes the root into
 * illuminated and luminescent geometries, keeps them in Illuminated and Luminescents, and wraps
 * them in a Radiosity instance. Radiosity must be called before FloorElementAt or reading those
 * lists, and each call replaces them with a fresh meshing.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Colors;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.Functions;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Modelling.Geometries;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Tests
{
    /// <summary>
    /// 1000 / pi * cos(gamma) cd per 1000 lm below 90 degrees.
    /// </summary>
    class Lambertian : IFunction2<double, double>
    {
        public double Evaluate(double c, double gamma)
        {
            // The value is zero at and beyond 90 degrees, so only the lower half-space is lit.
            // 1000 / pi is the peak intensity of a Lambertian emitter giving 1000 lm.
            return gamma < System.Math.PI / 2 ? 1000 / System.Math.PI * System.Math.Cos(gamma) : 0;
        }
    }

    /// <summary>
    /// The README's radiosity scene: a grey floor (normal +Y) and wall (normal -X), both of
    /// reflectance 0.5, and a 0.2 x 0.2 light of 1000 lm at height 2 facing down.
    /// </summary>
    class RadiosityScene
    {
        public readonly GroupNode<Vector3> Root;
        public readonly GeometryNode Floor, Wall, Light;
        public List<IlluminatedGeometry> Illuminated;
        public List<LuminescentGeometry> Luminescents;

        /// <param name="lift">The same scene in world space, modelled <paramref name="lift"/> lower
        /// in a root group that a translation lifts back.</param>
        public RadiosityScene(double lift = 0)
        {
            // A lift of 0 gives the root no transformation. Otherwise a translation of +lift along
            // Y puts the lowered geometry back in place.
            Root = new GroupNode<Vector3>(lift == 0 ? null : Transformation.Translation(new Vector3(0, lift, 0)));
            // The normal follows first edge times second edge. (0, 0, 4) x (4, 0, 0) gives +Y for
            // the floor, and for the wall (0, 0, 4) x (0, 3, 0) gives -X.
            Floor = Add(new Rectangle(new Vector3(-2, -lift, -2), new Vector3(0, 0, 4), new Vector3(4, 0, 0)), Grey());
            Wall = Add(new Rectangle(new Vector3(2, -lift, -2), new Vector3(0, 0, 4), new Vector3(0, 3, 0)), Grey());
            // The light's edges in this order give a -Y normal, facing the floor. It has no
            // illumination material.
            Light = Add(new Rectangle(new Vector3(-0.1, 2 - lift, -0.1), new Vector3(0.2, 0, 0), new Vector3(0, 0, 0.2)), null);
            Light.SetLuminousCharacteristic(new Lambertian());
            Light.SetLuminousFlux(1000);
        }

        static IlluminationMaterial Grey()
        {
            // Grey at reflectance 0.5 yields the spectrum (0.5, 0.5, 0.5), which the brightness
            // checks divide by.
            return new IlluminationMaterial(new ColorScRGB(0.5f, 0.5f, 0.5f), null) { Reflectance = 0.5 };
        }

        public GeometryNode Add(Rectangle rectangle, IlluminationMaterial material)
        {
            var node = new GeometryNode(rectangle, material);
            Root.Add(node);
            return node;
        }

        public Radiosity.Radiosity Radiosity(uint iterations = 1, System.Func<double, string, bool> progressReporter = null)
        {
            // With the argument 1, the 4 x 4 floor becomes unit faces whose centres fall on half
            // units, which FloorElementAt matches exactly. The second channel set adds the
            // Illumination channel.
            var parameters = new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(1), new UniformParametricSurfaceMesher(1),
                new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position),
                new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position, new ChannelDeclaration<Vector3>("Illumination")));
            Illuminated = Root.IlluminatedGeometries(parameters, null).ToList();
            Luminescents = Root.LuminescentGeometries(parameters, null).ToList();
            // Besides the meshed geometries, the whole root goes in as scene nodes. This includes
            // nodes that neither emit nor are lit, such as the shadow test's plate.
            return new Radiosity.Radiosity(new ISceneNode<Vector3>[] { Root }, Luminescents, Illuminated, iterations: iterations, progressReporter: progressReporter);
        }

        public IlluminatedElement FloorElementAt(double x, double z)
        {
            // Single throws unless exactly one floor element sits at (x, 0, z), so only face
            // centres are valid arguments.
            return Illuminated[0].SurfaceElements.Single(e => e.Position.Equals(new Vector3(x, 0, z)));
        }
    }
}
