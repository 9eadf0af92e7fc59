namespace Dallalor.Core
{
	public static class FloatExt
	{
		/// <summary>
		/// Maps value from the range fromMin..fromMax onto toMin..toMax
		/// </summary>
		public static float Remap(float value, float fromMin, float fromMax, float toMin, float toMax)
		{
			return (value - fromMin) / (fromMax - fromMin) * (toMax - toMin) + toMin;
		}
	}
}
