/*
 * Runs a chain of demonstrations of the lighting library and prints each result to the console. It
 * ray-casts and ray-traces two plates, changes a material, and builds a floor, wall and light
 * scene. It then computes radiosity on that scene, evaluates illuminance at points, smooths the
 * floor mesh and recomputes, and finally writes the result out and reads it back. Main hands the
 * same scene root and the same Radiosity object from step to step, so the later steps work on the
 * state the earlier ones leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Colors;
using LorsaRa.Common.XML;
using LorsaRa.Lighting;
using LorsaRa.Lighting.GeometricalOptics;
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

namespace Example
{
    /// <summary>
    /// A Lambertian luminous intensity distribution: 1000 / pi * cos(gamma) cd per 1000 lm below 90 degrees.
    /// </summary>
    class Lambertian : IFunction2<double, double>
    {
        public double Evaluate(double c, double gamma)
        {
            // The C-plane angle c is ignored, so the distribution is the same around the axis; at
            // gamma = 0 it gives 1000 / pi ≈ 318.31 cd, at gamma = pi / 3 half that, ≈ 159.15 cd.
            return gamma < Math.PI / 2 ? 1000 / Math.PI * Math.Cos(gamma) : 0;
        }
    }

    static class Program
    {
        static void Main()
        {
            RayTracing();
            Materials();
            // The root built here is reused by EvaluationPoints, and the radiosity returned by the
            // next call is carried on into smoothing and saving, so these calls must keep this
            // order.
            var root = RadiosityScene();
            var radiosity = Radiosity(root);
            EvaluationPoints(root, radiosity);
            Smoothing(radiosity);
            SaveAndRestore(radiosity);
        }

        static void RayTracing()
        {
            Console.WriteLine("== Ray casting and ray tracing");
            var root = new GroupNode<Vector3>();
            // Both plates face the viewer at z = 5 (normal +Z); the glass one is in front.
            root.Add(new GeometryNode(new Rectangle(new Vector3(-1, -1, 0), new Vector3(2, 0, 0), new Vector3(0, 2, 0)),
                new IlluminationMaterial(new ColorScRGB(1, 0, 0), null, 1.0, 0.0)));
            // Same 2 by 2 square as the first plate (x and y from -1 to 1), moved to z = 1 so it
            // lies between the viewer and the red plate.
            root.Add(new GeometryNode(new Rectangle(new Vector3(-1, -1, 1), new Vector3(2, 0, 0), new Vector3(0, 2, 0)),
                new IlluminationMaterial(new ColorScRGB(1, 1, 1), null, 1.5, 1.0)));
            var background = new ColorScRGB(0.1f, 0.2f, 0.3f);
            var cast = new IlluminatedRayCast(root) { BackgroundColor = background };
            var trace = new IlluminatedRayTrace(root) { BackgroundColor = background };
            // Starts at z = 5 heading -Z through the centre of both plates; the miss ray, at x = y
            // = 5, passes outside both squares.
            var ray = new Ray(new Vector3(0, 0, 5), new Vector3(0, 0, -1));
            var miss = new Ray(new Vector3(5, 5, 5), new Vector3(0, 0, -1));
            // Both rays go through the caster and the tracer so their printed colours can be
            // compared line against line.
            Console.WriteLine("cast:  hit {0}, miss {1}", cast.Traverse(ray), cast.Traverse(miss));
            Console.WriteLine("trace: hit {0}, miss {1}", trace.Traverse(ray), trace.Traverse(miss));
        }

        static void Materials()
        {
            Console.WriteLine("== Illumination materials");
            var material = new IlluminationMaterial(new ColorScRGB(0.8f, 0.4f, 0.2f), null, 1.5, 0.5) { Reflectance = 0.6 };
            Console.WriteLine("colour {0}, reflectance {1}: spectrum {2}", material.Color, material.Reflectance, material.ReflectanceSpectrum);
            // Only the fill colour changes; printing the same three values again shows which of
            // them follow it.
            material.Fill.Color = new ColorScRGB(0, 0, 1);
            Console.WriteLine("colour {0}, reflectance {1}: spectrum {2}", material.Color, material.Reflectance, material.ReflectanceSpectrum);
            // The stub's DisplayName is null when the resource table has no entry, so that case is
            // printed as a placeholder instead.
            Console.WriteLine("properties: {0}", string.Join(", ", material.AvailableProperties.Select(p => p.Name + " = \"" + (p.DisplayName ?? "(no display text)") + "\"")));
        }

        /// <summary>
        /// Mesh parameters of the given step, declaring a points channel "Illumination".
        /// </summary>
        static SurfaceMeshParameters<Vector3> MeshParameters(double step)
        {
            // One step sets both the curve and the surface mesher; only the surface channels add
            // the per-point "Illumination" channel next to Position.
            return new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(step), new UniformParametricSurfaceMesher(step),
                new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position),
                new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position, new ChannelDeclaration<Vector3>("Illumination")));
        }

        /// <summary>
        /// A grey floor (normal +Y) and wall (normal -X), and a 1000 lm light 2 above the floor facing down.
        /// </summary>
        static GroupNode<Vector3> RadiosityScene()
        {
            var root = new GroupNode<Vector3>();
            // Floor spans x and z from -2 to 2 at y = 0; (0,0,4) × (4,0,0) = (0,16,0) gives the +Y
            // normal.
            root.Add(new GeometryNode(new Rectangle(new Vector3(-2, 0, -2), new Vector3(0, 0, 4), new Vector3(4, 0, 0)),
                new IlluminationMaterial(new ColorScRGB(0.5f, 0.5f, 0.5f), null) { Reflectance = 0.5 }));
            // Wall stands at x = 2, z from -2 to 2, y from 0 to 3; (0,0,4) × (0,3,0) = (-12,0,0)
            // gives the -X normal.
            root.Add(new GeometryNode(new Rectangle(new Vector3(2, 0, -2), new Vector3(0, 0, 4), new Vector3(0, 3, 0)),
                new IlluminationMaterial(new ColorScRGB(0.5f, 0.5f, 0.5f), null) { Reflectance = 0.5 }));
            // A 0.2 by 0.2 square centred over the origin at y = 2, with no material; its edge
            // order gives a -Y normal.
            var light = new GeometryNode(new Rectangle(new Vector3(-0.1, 2, -0.1), new Vector3(0.2, 0, 0), new Vector3(0, 0, 0.2)), null);
            light.SetLuminousCharacteristic(new Lambertian());
            light.SetLuminousFlux(1000);
            root.Add(light);
            return root;
        }

        static Radiosity Radiosity(GroupNode<Vector3> root)
        {
            Console.WriteLine("== Radiosity");
            var parameters = MeshParameters(1.0);
            // Indexing below takes [0] as the floor and [1] as the wall, following the order of
            // root.Add.
            var illuminated = root.IlluminatedGeometries(parameters, null).ToList();
            var luminescents = root.LuminescentGeometries(parameters, null).ToList();
            string stage = null;
            double last = 0;
            var radiosity = new Radiosity(new ISceneNode<Vector3>[] { root }, luminescents, illuminated, iterations: 1,
                progressReporter: (progress, text) =>
                {
                    if (text != stage)
                        Console.WriteLine("progress {0,5:0.#} %: {1}", progress, stage = text);
                    last = progress;
                    return true;
                });
            Console.WriteLine("computed: {0}, progress {1:0.#} %", radiosity.Compute(), last);
            var floor = illuminated[0].SurfaceElements.ToList();
            var wall = illuminated[1].SurfaceElements.ToList();
            Console.WriteLine("{0} floor and {1} wall elements", floor.Count, wall.Count);
            // Exact comparison with 0.5: if step 1 across z from -2 to 2 puts element centres at
            // -1.5, -0.5, 0.5 and 1.5, this selects one row of floor elements on the +X side and
            // one row of the wall.
            foreach (var element in floor.Where(e => e.Position.X3 == 0.5 && e.Position.X1 > 0).Concat(wall.Where(e => e.Position.X3 == 0.5)))
                Console.WriteLine("element at {0}: direct {1:0.00} lx", element.Position, element.DirectIllumination.X1);
            Console.WriteLine("illuminance from {0:0.00} to {1:0.00} lx, brightness from {2:0.00} to {3:0.00}",
                radiosity.MinIllumination, radiosity.MaxIllumination, radiosity.MinBrightness, radiosity.MaxBrightness);
            Console.WriteLine("wall gained by reflection: {0:0.00} lx in all, {1:0.00} lx at most",
                wall.Sum(e => e.ReflectedIllumination.X1), wall.Max(e => e.ReflectedIllumination.X1));
            return radiosity;
        }

        static void EvaluationPoints(GroupNode<Vector3> root, Radiosity radiosity)
        {
            Console.WriteLine("== Evaluation points");
            var points = new List<IEvaluationPoint>
            {
                new PlanarEvaluationPoint(root, new Vector3(0, 0, 0), new Vector3(0, 1, 0), 1.0),
                new SphericEvaluationPoint(root, new Vector3(0, 1, 0), 1.0),
                new CylindricEvaluationPoint(root, new Vector3(1, 1, 0), new Vector3(0, 1, 0), 1.0),
            };
            Console.WriteLine("computed: {0}", radiosity.GetIllumination(points));
            foreach (var point in points)
                Console.WriteLine("{0} at {1}: direct {2:0.00} lx, reflected {3:0.00} lx, total {4:0.00} lx", point.GetType().Name, point.Position,
                    point.DirectIllumination.X1, point.ReflectedIllumination.X1, point.Illumination.X1);
        }

        static void Smoothing(Radiosity radiosity)
        {
            Console.WriteLine("== Smoothing");
            // Cleared so the second Compute below prints no progress lines.
            radiosity.ProgressReporter = null;
            radiosity.ApplyLightValuesToMeshes();
            var floor = radiosity.IlluminatedGeometries[0];
            // Counted before Smooth, which adds elements to this same floor geometry.
            int before = floor.SurfaceElements.Count();
            var added = floor.Smooth(20.0).ToList();
            Console.WriteLine("floor elements: {0} before, {1} after ({2} new)", before, floor.SurfaceElements.Count(), added.Count);
            // Recomputed after smoothing so the new elements printed next have been through
            // Compute; Min and Max on added throw InvalidOperationException if Smooth adds
            // nothing.
            Console.WriteLine("computed again: {0}", radiosity.Compute());
            Console.WriteLine("min {0:0.00} lx, max {1:0.00} lx; new elements from {2:0.00} to {3:0.00} lx", radiosity.MinIllumination, radiosity.MaxIllumination,
                added.Min(e => e.Illumination.X1), added.Max(e => e.Illumination.X1));
        }

        static void SaveAndRestore(Radiosity radiosity)
        {
            Console.WriteLine("== Saving and restoring");
            var reader = new Reader();
            // Activators must be registered on the reader before Read; the same reader is reused
            // for the material below.
            LorsaRa.Lighting.Helper.AddXMLActivators(reader);
            var restored = (Radiosity)reader.Read(new Writer().Write(radiosity));
            // Original and restored lines use the same format so the minimum, maximum and element
            // count can be compared directly.
            Console.WriteLine("original: min {0:0.00} lx, max {1:0.00} lx, {2} elements", radiosity.MinIllumination, radiosity.MaxIllumination, radiosity.IlluminatedElements.Count());
            Console.WriteLine("restored: min {0:0.00} lx, max {1:0.00} lx, {2} elements", restored.MinIllumination, restored.MaxIllumination, restored.IlluminatedElements.Count());

            var material = new IlluminationMaterial(new ColorScRGB(0.8f, 0.4f, 0.2f), null, 1.5, 0.25) { Reflectance = 0.6 };
            var copy = (IlluminationMaterial)reader.Read(new Writer().Write(material));
            foreach (var m in new[] { material, copy })
                Console.WriteLine("{0}: index {1}, shininess {2}, reflectance {3}, spectrum {4}, colour {5}", m == material ? "original" : "restored",
                    m.RefractiveIndex, m.Shininess, m.Reflectance, m.ReflectanceSpectrum, m.Color);
        }
    }
}
