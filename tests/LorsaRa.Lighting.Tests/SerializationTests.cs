/*
 * Round-trips a computed Radiosity and an IlluminationMaterial through the XML writer and reader,
 * and checks that each copy is a separate object with equal values. RoundTrip registers this
 * assembly's activators on a fresh Reader, reads back what a Writer produced, and casts the result
 * to the written type.
 */
using System.Linq;
using LorsaRa.Common.Colors;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Materials;
using Xunit;

namespace LorsaRa.Lighting.Tests
{
    public class SerializationTests
    {
        static T RoundTrip<T>(T item) where T : ISerializable
        {
            var reader = new Reader();
            Helper.AddXMLActivators(reader);
            return (T)reader.Read(new Writer().Write(item));
        }

        [Fact]
        public void ARadiosityComputationIsRestored()
        {
            var radiosity = new RadiosityScene().Radiosity();
            radiosity.Compute();

            var restored = RoundTrip(radiosity);

            Assert.NotSame(radiosity, restored);
            Assert.Equal(radiosity.MinIllumination, restored.MinIllumination);
            Assert.Equal(radiosity.MaxIllumination, restored.MaxIllumination);
            Assert.Equal(radiosity.Iterations, restored.Iterations);
            var original = radiosity.IlluminatedElements.ToList();
            var elements = restored.IlluminatedElements.ToList();
            // The comparison runs element by element in sequence, so the restored elements keep
            // the original order and values.
            Assert.Equal(original.Select(e => e.Illumination), elements.Select(e => e.Illumination));
            Assert.Equal(original.Select(e => e.Area), elements.Select(e => e.Area));
            // Each restored element refers to its own restored geometry, and no restored element
            // is an original object.
            Assert.All(restored.IlluminatedGeometries, g => Assert.All(g.SurfaceElements, e => Assert.Same(g, e.Geometry)));
            Assert.DoesNotContain(elements, original.Contains);
            var light = restored.LuminescentGeometries.Single();
            // The restored light meshes to the same element positions, so its geometry came back
            // intact.
            Assert.Equal(radiosity.LuminescentGeometries[0].SurfaceElements(1).SurfaceElements.Select(e => e.Position), light.SurfaceElements(1).SurfaceElements.Select(e => e.Position));

            // The restored solver can run again and reproduces the original maximum to 9 places.
            Assert.True(restored.Compute());
            Assert.Equal(radiosity.MaxIllumination, restored.MaxIllumination, 9);
        }

        [Fact]
        public void AnIlluminationMaterialIsRestored()
        {
            var material = new IlluminationMaterial(new ColorScRGB(0.8f, 0.4f, 0.2f), null, 1.5, 0.25) { Reflectance = 0.6 };

            var restored = RoundTrip(material);

            Assert.NotSame(material, restored);
            Assert.Equal(1.5, restored.RefractiveIndex);
            Assert.Equal(0.25, restored.Shininess);
            Assert.Equal(0.6, restored.Reflectance);
            Assert.Equal(material.ReflectanceSpectrum, restored.ReflectanceSpectrum);
            Assert.Equal(material.Color, restored.Color);
            // Changing the restored colour leaves the original's colour as it was, so the two
            // share no colour state.
            restored.Color = new ColorScRGB(0, 0, 1);
            Assert.Equal(new ColorScRGB(0.8f, 0.4f, 0.2f), material.Color);
        }
    }
}
