using System;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.XML;

namespace LorsaRa.Lighting
{
    public static class Helper
    {
        /// <summary>
        /// Returns a vector representation of a given color.
        /// </summary>
        /// <param name="color">Color to transform.</param>
        public static Vector3 ToVector(this ColorScRGB color)
        {
            // Channels are copied unclamped, so values outside [0, 1] survive.
            return new Vector3(color.R, color.G, color.B);
        }

        /// <summary>
        /// Returns a color representation of a given vector. Components will be joined to red (when in the first dimension), green (when in the second dimension) and blue (when in the third dimension colors)
        /// </summary>
        /// <param name="vector">Vector to transform into color.</param>
        public static ColorScRGB ToColor(this Vector3 vector)
        {
            // Components are narrowed to float, so precision beyond single is lost.
            return new ColorScRGB(Convert.ToSingle(vector.X1), Convert.ToSingle(vector.X2), Convert.ToSingle(vector.X3));
        }

        /// <summary>
        /// Registers deserializers keyed by full type name; a second call overwrites the same
        /// entries.
        /// </summary>
        public static void AddXMLActivators(IReader reader)
        {
            reader.Activators[typeof(Materials.IlluminationMaterial).ToString()] = new Materials.IlluminationMaterial.Activator();


            reader.Activators[typeof(Radiosity.Radiosity).ToString()] = new Radiosity.Radiosity.Activator();
            reader.Activators[typeof(Radiosity.IlluminatedElement).ToString()] = new Radiosity.IlluminatedElement.Activator();
            reader.Activators[typeof(Radiosity.IlluminatedGeometry).ToString()] = new Radiosity.IlluminatedGeometry.Activator();
            reader.Activators[typeof(Radiosity.LuminescentElement).ToString()] = new Radiosity.LuminescentElement.Activator();
            reader.Activators[typeof(Radiosity.LuminescentGeometry).ToString()] = new Radiosity.LuminescentGeometry.Activator();
            reader.Activators[typeof(Radiosity.LuminescentGeometry.SurfaceLevel).ToString()] = new Radiosity.LuminescentGeometry.SurfaceLevel.Activator();

            // List and sorted-dictionary activators let collections of these types be read from
            // XML.
            reader.AddListActivator<Radiosity.IlluminatedGeometry>();
            reader.AddListActivator<Radiosity.IlluminatedElement>();

            reader.AddListActivator<Radiosity.LuminescentGeometry>();
            reader.AddListActivator<Radiosity.LuminescentElement>();
            reader.AddSortedDictionaryActivator<double, Radiosity.LuminescentGeometry.SurfaceLevel>();
        }
    }
}
