/*
 * Turns a primary ray into a color by traversing the scene this object holds.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.Colors;
using LorsaRa.Lighting.Materials;
using LorsaRa.Modelling.Scene.Nodes;
namespace LorsaRa.Lighting.GeometricalOptics
{
	public interface IRayTraversal<N> where N : ISceneNode<Vector3>
	{
		ISceneNode<Vector3> Scene { get; }
		ColorScRGB Traverse(IRay primaryRay);
	}
}
