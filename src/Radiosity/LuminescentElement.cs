/*
 * Stores one flat patch of a light-emitting surface: its index, centre point, normal, area and
 * share of its level's total area. Everything except AreaFraction is fixed by the constructor, so
 * the nested activator writes all five values and rebuilds the element in one step.
 */
using System;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Lighting.Radiosity
{
    public class LuminescentElement : ISurfaceElement, ISerializable
    {
        public LuminescentElement(int index, Vector3 center, Vector3 normal, double area)
        {
            Index = index;
            Position = center;
            Area = area;
            Normal = normal;
        }
        
        public int Index { get; private set; }

        public Vector3 Position { get; private set; }

        public Vector3 Normal { get; private set; }

        public double Area { get; private set; }
        /// <summary>
        /// Settable after construction because it needs the summed area of every element in the
        /// level, which LuminescentGeometry knows only after meshing.
        /// </summary>
        public double AreaFraction { get; set; }
        public void Serialize(ISerializationData data)
        {
            data.AddValueType(Index, "Index");
            data.AddValueType(Position, "Position");
            data.AddValueType(Normal, "Normal");
            data.AddValueType(Area, "Area");
            data.AddValueType(AreaFraction, "AreaFraction");
        }
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties { get { return false; } }
            public object CreateObject(IDeserializationData data)
            {
                // Passes each type's default as the fallback for its property, then sets
                // AreaFraction by initializer because the constructor has no parameter for it.
                return new LuminescentElement(data.GetPropertyValue("Index", default(int)), 
                                              data.GetPropertyValue("Position", default(Vector3)),
                                              data.GetPropertyValue("Normal", default(Vector3)), 
                                              data.GetPropertyValue("Area", default(double))) 
                                              { AreaFraction = data.GetPropertyValue("AreaFraction", default(double)) };
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                // CanFillProperties returns false, so all state is restored in CreateObject
                // instead.
                throw new NotSupportedException();
            }
        }
    }
}
