using UnityEngine;

/// <summary>
/// Catmull-Rom spline of positions along the racing line.
/// </summary>
public class Vector3Spline
{
	private static Vector3Spline _instance;
	public static Vector3Spline instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new Vector3Spline();
			}
			return _instance;
		}
	}

	public Vector3[] GenerateControlPoints(Vector3[] values, bool closedPath)
	{
		return CatmullRom.GenerateControlPoints(values, closedPath);
	}

	public Vector3 Interpolate(Vector3[] controlPoints, bool closedPath, float t)
	{
		return Sum(controlPoints, closedPath, t, false);
	}

	/// <summary>
	/// Faces along the curve with up toward the world's up, rolled about forward by the banking in
	/// degrees.
	/// </summary>
	public Quaternion InterpolateRotation(Vector3[] positionControlPoints, float[] bankingControlPoints, bool closedPath, float t)
	{
		Vector3 forward = Sum(positionControlPoints, closedPath, t, true);
		float banking = AngularInterpolation.instance.Interpolate(bankingControlPoints, closedPath, t);
		return Quaternion.AngleAxis(banking, forward) * Quaternion.LookRotation(forward, Vector3.up);
	}

	/// <summary>
	/// Length of the curve from t0 to t1, summed over short chords.
	/// </summary>
	public float GetDistance(Vector3[] controlPoints, bool closedPath, float t0, float t1)
	{
		int samples = (int)Mathf.Max(1f, Mathf.Abs(t1 - t0) * (controlPoints.Length - 3) * 16f);
		float distance = 0f;
		Vector3 previous = Interpolate(controlPoints, closedPath, t0);
		for (int i = 1; i <= samples; i++)
		{
			Vector3 next = Interpolate(controlPoints, closedPath, t0 + (t1 - t0) * i / samples);
			distance += Vector3.Distance(previous, next);
			previous = next;
		}
		return distance;
	}

	private Vector3 Sum(Vector3[] controlPoints, bool closedPath, float t, bool slope)
	{
		int i;
		float[] w = CatmullRom.GetWeights(controlPoints.Length, closedPath, t, slope, out i);
		return w[0] * controlPoints[i] + w[1] * controlPoints[i + 1] + w[2] * controlPoints[i + 2] + w[3] * controlPoints[i + 3];
	}
}
