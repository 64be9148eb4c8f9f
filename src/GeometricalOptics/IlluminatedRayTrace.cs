/*
 * Supplies the physical steps that the recursive tracer in RayTrace leaves open: mirror
 * reflection, refraction through Helper.RefractionVector, a Fresnel weight from Helper.Fresnell
 * that splits reflection against refraction, and an absorption share taken from the material's
 * shininess. One field on the instance tracks the refractive index of the medium the current ray
 * travels in. Refraction changes that field for the traced sub-ray and restores it afterwards, so
 * its value is only consistent while Traverse calls stay nested as RayTrace makes them.
 */
using System;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Lighting.Materials;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public class IlluminatedRayTrace : RayTrace<IGeometryNode<Math.LinearAlgebra.Vector3>>
    {
        private double _defaultRefractiveIndex = RefractiveIndexes.Vacuum;
        /// <summary>
        /// Index of the medium the current ray is in; it starts at the constructor's value and is
        /// swapped only while a refracted sub-ray is traced.
        /// </summary>
        private double _actualRefractiveIndex = RefractiveIndexes.Vacuum;

        public IlluminatedRayTrace(ISceneNode<Math.LinearAlgebra.Vector3> scene, double defaultRefractiveIndex = RefractiveIndexes.Vacuum, double actualRefractiveIndex = RefractiveIndexes.Vacuum)
            : base(scene)
        {
            _defaultRefractiveIndex = defaultRefractiveIndex;
            _actualRefractiveIndex = actualRefractiveIndex;
        }

        protected override ColorScRGB ReflectAndTraverse(IRay ray, IRayIntersection<IGeometryNode<Math.LinearAlgebra.Vector3>> intersection, IIlluminationMaterial material)
        {
            Vector3 reflectionVector = Math.LinearAlgebra.Helper.ReflectionVector(ray.Path.Direction, intersection.Normal).Normalized;
            // The new ray starts one tolerance step along its direction, so it begins clear of the
            // surface it just left.
            Vector3 reflectionOrigin = intersection.Point + reflectionVector * ray.Tolerance;

            Ray reflectionRay = new Ray(reflectionOrigin, reflectionVector, ray.Tolerance);

            return Traverse(reflectionRay);
        }

        protected override ColorScRGB RefractAndTraverse(IRay ray, IRayIntersection<IGeometryNode<Math.LinearAlgebra.Vector3>> intersection, IIlluminationMaterial material)
        {
            double preRefractiveIndex = _actualRefractiveIndex;
            double actRefractiveIndex = material.RefractiveIndex;

            // A material whose index differs from the current one is taken as being entered;
            // meeting the same index means the ray is leaving it, so the medium reverts to the
            // default. Example: current 1.0, glass 1.5, so the ray goes from 1.0 to 1.5; hitting
            // glass again while at 1.5 switches back to the default index.
            if (actRefractiveIndex != preRefractiveIndex)
                _actualRefractiveIndex = actRefractiveIndex;
            else
                _actualRefractiveIndex = this._defaultRefractiveIndex;

            Vector3 refractionVector = Helper.RefractionVector(ray.Path.Direction, intersection.Normal, preRefractiveIndex, _actualRefractiveIndex);
            Vector3 refractionOrigin = intersection.Point + refractionVector * ray.Tolerance;

            Ray refractionRay = new Ray(refractionOrigin, refractionVector, ray.Tolerance);
            ColorScRGB col = Traverse(refractionRay);
            // Restores the outer medium after the sub-ray returns, so the caller's later steps see
            // the index that held before this refraction.
            _actualRefractiveIndex = preRefractiveIndex;
            return col;
        }

        protected override double ReflectVsRefract(IRay ray, IRayIntersection<IGeometryNode<Math.LinearAlgebra.Vector3>> intersection, IIlluminationMaterial material)
        {
            double preRefractiveIndex = _actualRefractiveIndex;
            double actRefractiveIndex = material.RefractiveIndex;
            // Same entering or leaving rule as RefractAndTraverse, but the shared field is left
            // untouched because this only weighs the two branches.
            if (actRefractiveIndex == preRefractiveIndex)
                actRefractiveIndex = this._defaultRefractiveIndex;

            return Helper.Fresnell(ray.Path.Direction, intersection.Normal, preRefractiveIndex, actRefractiveIndex);
        }

        protected override double AbsorbVsTransmit(IRay ray, IRayIntersection<IGeometryNode<Math.LinearAlgebra.Vector3>> intersection, IIlluminationMaterial material)
        {
            // Shininess 0 absorbs everything and 1 absorbs nothing; shininess 0.3 gives 0.7
            // absorbed, and RayTrace passes the remaining 0.3 to the reflect and refract branches.
            return 1.0 - material.Shininess;
        }
    }
}
