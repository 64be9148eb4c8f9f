/*
 * Declares the optical properties that lighting reads from a material: color, refractive index,
 * shininess and reflectance, with reflectance also given as a three-component spectrum.
 */
using System;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Lighting.Materials
{
	public interface IIlluminationMaterial : IMaterial<Vector3>, ICloneable, INameDescription, IHaveAvailableProperties
	{
        ColorScRGB Color { get; }

        double RefractiveIndex { get; }

        double Shininess { get; }

		double Reflectance { get; }
		/// <summary>
		/// Reflectance as a vector, one component per color channel, beside the scalar Reflectance
		/// above.
		/// </summary>
		Vector3 ReflectanceSpectrum { get; }
	}
}
