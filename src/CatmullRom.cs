using UnityEngine;

/// <summary>
/// The Catmull-Rom curve that the splines share. Segment i runs from controlPoints[i + 1] to
/// controlPoints[i + 2], shaped by controlPoints[i] and controlPoints[i + 3]; t runs 0 to 1 over
/// all segments.
/// </summary>
public static class CatmullRom
{
	/// <summary>
	/// A closed path repeats its last value before the first and its first two after the last, so
	/// the last value joins the first; an open path repeats its two ends.
	/// </summary>
	public static T[] GenerateControlPoints<T>(T[] values, bool closedPath)
	{
		int n = values.Length;
		T[] controlPoints = new T[n + (closedPath ? 3 : 2)];
		controlPoints[0] = closedPath ? values[n - 1] : values[0];
		for (int i = 0; i < controlPoints.Length - 1; i++)
		{
			controlPoints[i + 1] = values[closedPath ? i % n : System.Math.Min(i, n - 1)];
		}
		return controlPoints;
	}

	/// <summary>
	/// Finds the segment at t, wrapped on a closed path and clamped on an open one, and gives the
	/// weights of its four control points for the point there, or for the slope there.
	/// </summary>
	public static float[] GetWeights(int controlPointCount, bool closedPath, float t, bool slope, out int segment)
	{
		int segments = controlPointCount - 3;
		t = closedPath ? t - Mathf.Floor(t) : Mathf.Clamp(t, 0f, 1f);
		float u = t * segments;
		segment = System.Math.Min((int)u, segments - 1);
		u -= segment;
		float u2 = u * u;
		float u3 = u2 * u;
		if (slope)
		{
			return new float[] { 0.5f * (-1f + 4f * u - 3f * u2), 0.5f * (-10f * u + 9f * u2), 0.5f * (1f + 8f * u - 9f * u2), 0.5f * (-2f * u + 3f * u2) };
		}
		return new float[] { 0.5f * (-u + 2f * u2 - u3), 0.5f * (2f - 5f * u2 + 3f * u3), 0.5f * (u + 4f * u2 - 3f * u3), 0.5f * (-u2 + u3) };
	}
}
