using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
	/// <summary>
	/// An evaluation point on a plane.
	/// </summary>
	public interface IPlanarEvaluationPoint : IEvaluationPoint
	{
		/// <summary>
		/// Planar points add a surface normal for orientation-dependent illumination.
		/// </summary>
		Vector3 Normal { get; }
	}
}
