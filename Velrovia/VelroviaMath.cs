using System;

namespace Velrovia
{
	public static class VelroviaMath
	{
		/// <summary>
		/// The smallest non-negative root of a x^2 + b x + c = 0 (the root of b x + c when a is 0);
		/// NaN when there is none.
		/// </summary>
		public static float SolveQuadratic(float a, float b, float c)
		{
			if (a == 0)
			{
				return -c / b >= 0 ? -c / b : float.NaN;
			}

			float discriminant = b * b - 4 * a * c;
			if (discriminant < 0)
			{
				return float.NaN;
			}

			float root = (float)Math.Sqrt(discriminant);
			float x1 = (-b - root) / (2 * a);
			float x2 = (-b + root) / (2 * a);
			float low = Math.Min(x1, x2);
			float high = Math.Max(x1, x2);
			return low >= 0 ? low : (high >= 0 ? high : float.NaN);
		}
	}
}
