/*
 * Surface material that carries the optical data the tracers read: a colour, a refractive index,
 * shininess and reflectance. It also keeps a derived per-channel reflectance spectrum that is
 * recomputed whenever reflectance or the fill changes. The spectrum splits the reflectance over
 * red, green and blue in proportion to the colour, with no channel left above 1. Public setters
 * check ranges and go through SetValue; the property names they use are the ones
 * DoOnPropertyChanged reacts to. A nested Activator rebuilds the material from serialized data by
 * writing the fields directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.XML;
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Materials.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Lighting.Materials
{
    public class IlluminationMaterial : SurfaceMaterial, IIlluminationMaterial
    {
        /// <summary>
        /// Descriptors exposed through AvailableProperties; the spectrum's descriptor is built
        /// read-only because its value is derived.
        /// </summary>
        public static readonly IProperty RefractiveIndexProperty = Common.PropertyDefinitions.Helper.PropertyOf<IlluminationMaterial>("RefractiveIndex", true, false, new ResourceValue<string>("RefractiveIndex"));

        public static readonly IProperty ShininessProperty = Common.PropertyDefinitions.Helper.PropertyOf<IlluminationMaterial>("Shininess", true, false, new ResourceValue<string>("Shininess"));

        public static readonly IProperty ReflectanceProperty = Common.PropertyDefinitions.Helper.PropertyOf<IlluminationMaterial>("Reflectance", true, false, new ResourceValue<string>("Reflectance"));

        public static readonly IProperty ReflectanceSpectrumProperty = Common.PropertyDefinitions.Helper.PropertyOfReadOnly<IlluminationMaterial>("ReflectanceSpectrum", new ResourceValue<string>("ReflectanceSpectrum"));
        
        /// <summary>
        /// Reflectance in the spectral bands (Red, Green, Blue).
        /// </summary>
        private Vector3 _reflectanceSpectrum = new Vector3();

        /// <summary>
        /// Has no initializer, so the parameterless constructor leaves it at 0 until the Activator
        /// fills it.
        /// </summary>
        private double _refractiveIndex;
        private double _shininess = 0.0;
        private double _reflectance = 0.0;
        
        /// <summary>
        /// Private, so only the nested Activator creates instances this way; it fills the fields
        /// afterwards.
        /// </summary>
        private IlluminationMaterial()
        {
        }

        /// <summary>
        /// Reflectance is not a parameter and stays 0, so the spectrum computed at the end of this
        /// constructor is all zeros whatever the colour is.
        /// </summary>
        public IlluminationMaterial(ColorScRGB color, ISurfaceMeshParameters<Vector3> meshParameters, double refractiveIndex = RefractiveIndexes.Vacuum, double shininess = 0.0)
            : base(SurfaceModes.Both, new Modelling.Materials.ColorBrush(color), meshParameters, null)
        {
            if (refractiveIndex < RefractiveIndexes.Vacuum)
                throw new ArgumentOutOfRangeException("Refractive index should be greater or equal than 1.0");
            if (shininess < 0.0 || shininess > 1.0)
                throw new ArgumentOutOfRangeException("Shininess should be between 0.0 and 1.0");

            this._refractiveIndex = refractiveIndex;
            this._shininess = shininess;

            // Called directly because the fields above were assigned without SetValue, so no
            // property change leads here.
            UpdateReflectanceSpectrum();
        }

        public ColorScRGB Color
        {
            get
            {
                double scalarAlpha;
                ColorScRGB result;
                // Converts the fill colour to scRGB; the alpha part comes back separately and is
                // dropped.
                ColorHelper.ToAScRGB(
                    this.Fill.Color,
                    out scalarAlpha,
                    out result);
                return result;
            }
            set
            {
                this.Fill.Color = value;
            }
        }

        public Vector3 ReflectanceSpectrum
        {
            get
            {
                return this._reflectanceSpectrum;
            }
            private set
            {
                // Only UpdateReflectanceSpectrum writes this; unlike the public setters, no
                // changed flag is passed.
                this.SetValue(
                    "ReflectanceSpectrum",
                    value,
                    this._reflectanceSpectrum,
                    () =>
                    {
                        this._reflectanceSpectrum = value;
                    },
                    false);
            }
        }

        public double RefractiveIndex
        {
            get
            {
                return this._refractiveIndex;
            }
            set
            {
                if (value < RefractiveIndexes.Vacuum)
                    throw new ArgumentOutOfRangeException("Refractive index should be greater or equal than 1.0");

                // The second argument tells SetValue whether the new value differs from the stored
                // one.
                this.SetValue(
                    "RefractiveIndex",
                    value != this._refractiveIndex,
                    value,
                    this._refractiveIndex,
                    () =>
                    {
                        this._refractiveIndex = value;
                    },
                    false);
            }
        }

        public double Shininess
        {
            get
            {
                return this._shininess;
            }
            set
            {
                if (value < 0.0 || value > 1.0)
                    throw new ArgumentOutOfRangeException("Shininess should be between 0.0 and 1.0");
                
                this.SetValue(
                    "Shininess",
                    value != this._shininess,
                    value,
                    this._shininess,
                    () =>
                    {
                        this._shininess = value;
                    },
                    false);
            }
        }

        public double Reflectance
        {
            get
            {
                return this._reflectance;
            }
            set
            {
                if (value < 0.0 || value > 1.0)
                    throw new ArgumentOutOfRangeException("Reflectance should be between 0.0 and 1.0");


                // "Reflectance" is one of the names DoOnPropertyChanged handles by rebuilding the
                // spectrum.
                this.SetValue(
                    "Reflectance",
                    value != this._reflectance,
                    value,
                    this._reflectance,
                    () =>
                    {
                        this._reflectance = value;
                    },
                    false);
            }
        }

        /// <summary>
        /// Hides the base Fill with a typed view; the getter yields null when the base fill is some
        /// other kind of brush.
        /// </summary>
        public ColorBrush Fill
        {
            get
            {
                return base.Fill as ColorBrush;
            }
            set
            {
                base.Fill = value;
            }
        }

        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                // The material's own four descriptors come first, followed by the inherited ones.
                return new IProperty[] { RefractiveIndexProperty, ShininessProperty, ReflectanceProperty, ReflectanceSpectrumProperty }.Concat(base.AvailableProperties);
            }
        }

        /// <summary>
        /// The as-cast yields null if the base clone is not an IlluminationMaterial.
        /// </summary>
        public new IlluminationMaterial Clone()
        {
            return base.Clone() as IlluminationMaterial;
        }

        public override void Serialize(ISerializationData data)
        {
            // The keys written here are the ones the Activator reads back in FillProperties.
            base.Serialize(data);

            data.AddValueType(this._refractiveIndex, "RefractiveIndex");
            data.AddValueType(this._shininess, "Shininess");
            data.AddValueType(this._reflectance, "Reflectance");

            // The derived spectrum is stored too, so loading restores it without recomputation.
            data.AddValueType(this._reflectanceSpectrum, "ReflectanceSpectrum");
        }

        protected override void DoOnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
            // Changing the reflectance, replacing the fill, or changing the fill's colour rebuilds
            // the spectrum; other property changes leave it as is.
            switch (e.PropertyName)
            {
                case "Reflectance":
                case "Fill":
                case "Fill.Color":
                    this.UpdateReflectanceSpectrum();
                    break;
            }
        }

        /// <summary>
        /// Spreads the reflectance over the three channels in proportion to the colour: the colour
        /// is scaled so its components sum to 3 and then multiplied by the reflectance, so a grey
        /// colour gives each channel exactly the reflectance. Example: colour (2, 1, 1) with
        /// reflectance 0.8 is scaled by 3/4 to (1.5, 0.75, 0.75), then becomes (1.2, 0.6, 0.6).
        /// </summary>
        private void UpdateReflectanceSpectrum()
        {
            Vector3 color = Helper.ToVector(this.Color);
            // A zero colour has no proportions to use and would make the sum zero, so every
            // channel gets the plain reflectance.
            if (color.IsZero)
            {
                this.ReflectanceSpectrum = new Vector3(this.Reflectance, this.Reflectance, this.Reflectance);
                return;
            }
            else
            {
                // scales the color to sum up to three and then it scales it by reflectance - now we have color split by spectrum
                color *= 3.0 / color.SumComponent();
                color *= this.Reflectance;

                // now we need clamp it to [0;1]
                Tuple<int, double>[] colComponents = new Tuple<int, double>[3];
                // Each entry pairs a channel index with its value, so the values can be sorted and
                // later written back to their own channels.
                for (int i = 0; i < 3; i++)
                {
                    colComponents[i] = new Tuple<int, double>(i, color[i]);
                }
                // Ascending order, so entry 2 holds the largest channel and entry 0 the smallest.
                Array.Sort(colComponents, (Tuple<int, double> x, Tuple<int, double> y) => x.Item2.CompareTo(y.Item2));

                // The largest channel is capped at 1 and its excess is shared by the other two in
                // proportion to their values. Continuing the example, (1.2, 0.6, 0.6) caps red at
                // 1 and adds 0.1 to each of the others, giving (1, 0.7, 0.7).
                if (colComponents[2].Item2 > 1)
                {
                    double bonus = colComponents[2].Item2 - 1.0;
                    colComponents[2] = new Tuple<int, double>(colComponents[2].Item1, 1.0);

                    double sum = colComponents[1].Item2 + colComponents[0].Item2;
                    double rate1, rate0;

                    // When both smaller channels are zero, the excess is split in half between
                    // them; colour (1, 0, 0) with reflectance 0.9 gives (2.7, 0, 0), which becomes
                    // (1, 0.85, 0.85).
                    if (sum > 0)
                    {
                        rate1 = colComponents[1].Item2 / sum;
                        rate0 = colComponents[0].Item2 / sum;
                    }
                    else
                    {
                        rate1 = 0.5;
                        rate0 = 0.5;
                    }
                    colComponents[1] = new Tuple<int, double>(colComponents[1].Item1, colComponents[1].Item2 + bonus * rate1);
                    colComponents[0] = new Tuple<int, double>(colComponents[0].Item1, colComponents[0].Item2 + bonus * rate0);

                    // The middle channel can now exceed 1, in which case all of its excess goes to
                    // the smallest. Example: colour (1, 1, 0) with reflectance 0.9 gives (1.35,
                    // 1.35, 0), then (1, 1.7, 0), and finally (1, 1, 0.7).
                    if (colComponents[1].Item2 > 1)
                    {
                        bonus = colComponents[1].Item2 - 1.0;
                        colComponents[1] = new Tuple<int, double>(colComponents[1].Item1, 1.0);

                        colComponents[0] = new Tuple<int, double>(colComponents[0].Item1, colComponents[0].Item2 + bonus);
                    }
                }

                // Each value goes back to its original channel index, which undoes the sorting.
                Vector3 result = new Vector3();
                result[colComponents[0].Item1] = colComponents[0].Item2;
                result[colComponents[1].Item1] = colComponents[1].Item2;
                result[colComponents[2].Item1] = colComponents[2].Item2;
                this.ReflectanceSpectrum = result;
                return;
            }
        }

        /// <summary>
        /// Rebuilds a material from serialized data: CreateObject makes an empty instance, and
        /// FillProperties then writes the stored values into it.
        /// </summary>
        public class Activator : SurfaceMaterial.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new IlluminationMaterial();
            }

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);

                var material = item as IlluminationMaterial;
                // The fields are assigned directly, so the setters' range checks are bypassed,
                // these assignments trigger no spectrum rebuild, and the stored spectrum is kept
                // as read.
                material._refractiveIndex = data.GetPropertyValue<double>("RefractiveIndex");
                material._shininess = data.GetPropertyValue<double>("Shininess");
                material._reflectance = data.GetPropertyValue<double>("Reflectance");
                material._reflectanceSpectrum = data.GetPropertyValue<Vector3>("ReflectanceSpectrum");
            }
        }
    }
}
