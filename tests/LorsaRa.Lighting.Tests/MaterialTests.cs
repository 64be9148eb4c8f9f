/*
 * Tests IlluminationMaterial. It covers how the reflectance spectrum follows from colour and
 * reflectance, range checks on settable values, the order of exposed properties, and clones
 * sharing no state. The first test walks one material through successive changes, so each
 * assertion depends on what the earlier steps left behind.
 */
using System;
using System.Linq;
using LorsaRa.Common.Colors;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using Xunit;

namespace LorsaRa.Lighting.Tests
{
    public class MaterialTests
    {
        static void AssertVector(double x1, double x2, double x3, Vector3 v)
        {
            Assert.Equal(x1, v.X1, 4);
            Assert.Equal(x2, v.X2, 4);
            Assert.Equal(x3, v.X3, 4);
        }

        [Fact]
        public void SpectrumFollowsReflectanceAndColour()
        {
            var material = new IlluminationMaterial(new ColorScRGB(0.8f, 0.4f, 0.2f), null);
            // With no reflectance set, the spectrum is zero whatever the colour.
            AssertVector(0, 0, 0, material.ReflectanceSpectrum);

            material.Reflectance = 0.6;
            // The colour is scaled so its channels sum to 3 x 0.6 = 1.8. Red clamps to 1, and the
            // remaining 0.8 goes to green and blue in their 2 : 1 ratio, giving 0.5333 and 0.2667.
            AssertVector(1.0, 0.5333, 0.2667, material.ReflectanceSpectrum);

            material.Color = new ColorScRGB(0, 0, 0);
            // A black colour has no channel ratio to follow, so the spectrum is a flat grey at the
            // reflectance.
            AssertVector(0.6, 0.6, 0.6, material.ReflectanceSpectrum);

            // Blue alone would be 1.8: clamped to 1, its excess split evenly between the empty channels.
            material.Fill.Color = new ColorScRGB(0, 0, 1);
            AssertVector(0.4, 0.4, 1.0, material.ReflectanceSpectrum);

            // Replacing the fill with a new white brush is picked up as well. White at 0.6 is grey
            // 0.6, and Color now reads the brush's white.
            material.Fill = new ColorBrush(new ColorScRGB(1, 1, 1));
            AssertVector(0.6, 0.6, 0.6, material.ReflectanceSpectrum);
            AssertVector(1, 1, 1, material.Color.ToVector());
        }

        [Fact]
        public void OverflowOfTheMiddleChannelGoesToTheSmallest()
        {
            // (1, 1, 0) at 0.9 is (1.35, 1.35, 0): the largest gives its excess to the middle one,
            // which overflows into the smallest.
            var material = new IlluminationMaterial(new ColorScRGB(1, 1, 0), null) { Reflectance = 0.9 };

            AssertVector(1, 1, 0.7, material.ReflectanceSpectrum);
        }

        [Fact]
        public void ValuesOutOfRangeThrowAndLeaveTheValue()
        {
            // The third argument is the refractive index, and values below 1 are rejected. The
            // fourth is shininess, and values above 1 are rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => new IlluminationMaterial(new ColorScRGB(1, 1, 1), null, 0.9));
            Assert.Throws<ArgumentOutOfRangeException>(() => new IlluminationMaterial(new ColorScRGB(1, 1, 1), null, 1.0, 1.1));

            var material = new IlluminationMaterial(new ColorScRGB(1, 1, 1), null, 1.5, 0.5) { Reflectance = 0.5 };
            Assert.Throws<ArgumentOutOfRangeException>(() => material.RefractiveIndex = 0.5);
            Assert.Throws<ArgumentOutOfRangeException>(() => material.Shininess = -0.1);
            Assert.Throws<ArgumentOutOfRangeException>(() => material.Reflectance = 1.5);
            // A rejected assignment leaves the earlier value in place.
            Assert.Equal(1.5, material.RefractiveIndex);
            Assert.Equal(0.5, material.Shininess);
            Assert.Equal(0.5, material.Reflectance);
        }

        [Fact]
        public void OwnPropertiesComeFirstWithTheirResourceTexts()
        {
            var properties = new IlluminationMaterial(new ColorScRGB(1, 1, 1), null).AvailableProperties.ToList();

            // The material's own four properties lead the list. Display names come from resource
            // texts, so ReflectanceSpectrum shows as Spectral reflectance.
            Assert.Equal(new[] { "RefractiveIndex", "Shininess", "Reflectance", "ReflectanceSpectrum" }, properties.Take(4).Select(p => p.Name));
            Assert.Equal(new[] { "Refractive index", "Shininess", "Reflectance", "Spectral reflectance" }, properties.Take(4).Select(p => p.DisplayName));
            // Further properties follow after the material's own four.
            Assert.True(properties.Count > 4);
        }

        [Fact]
        public void CloneIsIndependentOfTheOriginal()
        {
            var original = new IlluminationMaterial(new ColorScRGB(0.8f, 0.4f, 0.2f), null, 1.5, 0.5) { Reflectance = 0.6 };

            var clone = original.Clone();
            // Changing the clone's colour and shininess must leave the original's colour, spectrum
            // and shininess untouched. The clone keeps the copied index and reflectance, so blue
            // at 0.6 gives (0.4, 0.4, 1.0).
            clone.Color = new ColorScRGB(0, 0, 1);
            clone.Shininess = 1.0;

            Assert.Equal(1.5, clone.RefractiveIndex);
            AssertVector(0.4, 0.4, 1.0, clone.ReflectanceSpectrum);
            AssertVector(0.8, 0.4, 0.2, original.Color.ToVector());
            AssertVector(1.0, 0.5333, 0.2667, original.ReflectanceSpectrum);
            Assert.Equal(0.5, original.Shininess);
        }
    }
}
