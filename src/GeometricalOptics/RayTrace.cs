/*
 * Recursive ray tracer. At each hit it takes the material colour, then, while below a depth limit,
 * splits into a reflected and a refracted sub-ray whose colours are weighted and added. Subclasses
 * supply four steps: how to reflect, how to refract, the reflect/refract ratio and the
 * absorb/transmit ratio. A depth counter on the instance is raised before each split and lowered
 * on every way out, so all nested Traverse calls of one trace share it.
 */
using System;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Lighting.Materials;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public abstract class RayTrace<N> : RayTraversal<N>
        where N : ISceneNode<Math.LinearAlgebra.Vector3>
    {
        /// <summary>
        /// Current nesting depth, 0 outside a trace; every increment below is paired with a
        /// decrement on each return path.
        /// </summary>
        private int _branchDepth;
        /// <summary>
        /// A hit at this depth no longer splits; with 5, the primary ray can be followed by five
        /// nested levels of sub-rays.
        /// </summary>
        public int MaxBranches = 5;

        /// <summary>
        /// A branch whose weight is not above this is not traced at all, which saves rays that
        /// would add little colour.
        /// </summary>
        private double _colorAmountThreshold = 0.1;

        public RayTrace(ISceneNode<Math.LinearAlgebra.Vector3> scene)
            : base(scene)
        {
        }

        protected abstract ColorScRGB ReflectAndTraverse(IRay ray, IRayIntersection<N> intersection, IIlluminationMaterial material);

        protected abstract ColorScRGB RefractAndTraverse(IRay ray, IRayIntersection<N> intersection, IIlluminationMaterial material);

        protected abstract double ReflectVsRefract(IRay ray, IRayIntersection<N> intersection, IIlluminationMaterial material);

        protected abstract double AbsorbVsTransmit(IRay ray, IRayIntersection<N> intersection, IIlluminationMaterial material);

        public override ColorScRGB Traverse(IRay primaryRay)
        {
            var intersection = primaryRay.Throw<N>(this.Scene);
            if (intersection != null)
            {
                ColorScRGB resultingColor = this.ColorFromIntersection(intersection);

                if (_branchDepth < MaxBranches)
                {
                    _branchDepth++;

                    var intersectedMaterial = intersection.Node.IlluminationMaterial();

                    if (intersectedMaterial == null)
                    {
                        // The depth must be restored on every early exit, or later rays would
                        // start at a deeper level. The node gives its default colour, as in RayCast.
                        _branchDepth--;
                        return resultingColor;
                    }

                    // The ratios come back as doubles and are narrowed to float for the colour
                    // arithmetic.
                    float absorbAmount = Convert.ToSingle(AbsorbVsTransmit(primaryRay, intersection, intersectedMaterial));
                    float transmitAmount = 1f - absorbAmount;

                    float reflectAmount = Convert.ToSingle(ReflectVsRefract(primaryRay, intersection, intersectedMaterial));
                    float refractAmount = 1f - reflectAmount;

                    ColorScRGB surfaceColor = resultingColor;
                    

                    // Example: transmit 0.5, reflect 0.8, refract 0.2 gives the reflected colour a
                    // weight of 0.4 and the refracted colour 0.1. Both weights exceed the
                    // threshold, so both branches are traced. With reflect 0.95, the refracted
                    // branch (0.05) is skipped.
                    if (reflectAmount > _colorAmountThreshold)
                    {
                        ColorScRGB reflectedColor = this.ReflectAndTraverse(primaryRay, intersection, intersectedMaterial);

                        // The sub-ray's colour is multiplied with the surface colour and added on
                        // top of it, so the result can be brighter than the plain material colour.
                        surfaceColor += resultingColor * (transmitAmount * reflectAmount * reflectedColor);
                    }
                    if (refractAmount > _colorAmountThreshold)
                    {
                        ColorScRGB refractedColor = this.RefractAndTraverse(primaryRay, intersection, intersectedMaterial);

                        surfaceColor += resultingColor * (transmitAmount * refractAmount * refractedColor);
                    }

                    // Lowered before returning so the caller continues at its own depth.
                    _branchDepth--;
                    return surfaceColor;
                }
                else
                    return resultingColor;
            }
            else
                return this.BackgroundColor;
        }
    }
}
