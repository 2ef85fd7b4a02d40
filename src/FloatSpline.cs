/// <summary>
/// Catmull-Rom spline of values along the racing line.
/// </summary>
public class FloatSpline
{
	private static FloatSpline _instance;
	public static FloatSpline instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new FloatSpline();
			}
			return _instance;
		}
	}

	public float[] GenerateControlPoints(float[] values, bool closedPath)
	{
		return CatmullRom.GenerateControlPoints(values, closedPath);
	}

	/// <summary>
	/// GetWeights picks the segment i and the four Catmull-Rom weights at t, and the point is their
	/// weighted sum of controlPoints[i] to [i + 3], so the array needs the padding
	/// GenerateControlPoints adds.
	/// </summary>
	public float Interpolate(float[] controlPoints, bool closedPath, float t)
	{
		int i;
		float[] w = CatmullRom.GetWeights(controlPoints.Length, closedPath, t, false, out i);
		return w[0] * controlPoints[i] + w[1] * controlPoints[i + 1] + w[2] * controlPoints[i + 2] + w[3] * controlPoints[i + 3];
	}
}
