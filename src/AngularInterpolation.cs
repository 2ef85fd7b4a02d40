using UnityEngine;

/// <summary>
/// Spline of angles in degrees that goes the short way round: from 350 to 10 it passes 0.
/// </summary>
public class AngularInterpolation
{
	private static AngularInterpolation _instance;
	public static AngularInterpolation instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new AngularInterpolation();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Each control point is moved by whole turns to lie within half a turn of the one before it.
	/// </summary>
	public float[] GenerateControlPoints(float[] values, bool closedPath)
	{
		float[] controlPoints = FloatSpline.instance.GenerateControlPoints(values, closedPath);
		for (int i = 1; i < controlPoints.Length; i++)
		{
			controlPoints[i] = controlPoints[i - 1] + Wrap(controlPoints[i] - controlPoints[i - 1]);
		}
		return controlPoints;
	}

	/// <summary>
	/// Gives the angle between -180 and 180.
	/// </summary>
	public float Interpolate(float[] controlPoints, bool closedPath, float t)
	{
		return Wrap(FloatSpline.instance.Interpolate(controlPoints, closedPath, t));
	}

	protected static float Wrap(float angle)
	{
		return angle - 360f * Mathf.Floor((angle + 180f) / 360f);
	}
}
