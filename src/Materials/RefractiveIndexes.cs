/*
 * Holds refractive index constants for common media; Glass lies between GlassMin and GlassMax, and
 * Air is slightly above Vacuum.
 */
namespace LorsaRa.Lighting.Materials
{
	public static class RefractiveIndexes
	{
		public const double Vacuum = 1.0;
		public const double Glass = 1.7;
		public const double GlassMin = 1.5;
		public const double GlassMax = 1.9;
		public const double Diamond = 2.42;
		public const double Water = 1.33;
		public const double Ice = 1.31;
		public const double Air = 1.00026;
	}
}
