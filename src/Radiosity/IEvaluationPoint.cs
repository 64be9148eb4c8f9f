/*
 * Declares a point on a scene node that holds direct and reflected illumination as vectors, each
 * in a plain and a clean variant. The Update methods take a Radiosity instance to refresh these
 * values, and ClearIlluminationValues resets them.
 */
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Lighting.Radiosity
{
	/// <summary>
	/// A point where a radiosity computation evaluates direct and reflected illumination.
	/// </summary>
	public interface IEvaluationPoint
	{
		ISceneNode<Vector3> Node { get; }
		Vector3 Position { get; set; }
		Vector3 DirectIllumination { get; set; }
		Vector3 ReflectedIllumination { get; set; }

		Vector3 CleanDirectIllumination { get; set; }
		Vector3 CleanReflectedIllumination { get; set; }
		Vector3 Illumination { get; }
		Vector3 CleanIllumination { get; }

		/// <summary>
		/// Read-only factor whose use lies with the implementers.
		/// </summary>
		double FinalReductionFactor { get; }

		void ClearIlluminationValues();
		void UpdateDirectIllumination(Radiosity radiosity);
		void UpdateReflectedIllumination(Radiosity radiosity);
	}
}
