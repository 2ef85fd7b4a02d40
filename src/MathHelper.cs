using UnityEngine;

/// <summary>
/// Geometry of driving along circles: a car at a position, facing along a rotation's forward axis,
/// reaches a target along the circle that leaves it straight ahead and passes through the target.
/// </summary>
public static class MathHelper
{
	/// <summary>
	/// Signed angle in degrees from one direction to another about up, positive when the second
	/// lies to the right.
	/// </summary>
	public static float GetAngle(Vector3 from, Vector3 to, Vector3 up)
	{
		Vector3 axis = up.normalized;
		return Mathf.Atan2(Vector3.Dot(axis, Vector3.Cross(from, to)), Vector3.Dot(from, to) - Vector3.Dot(from, axis) * Vector3.Dot(to, axis)) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Radius of the circle to the target; infinite for a target straight ahead.
	/// </summary>
	public static float GetCircleRadius(Vector3 position, Quaternion rotation, Vector3 target)
	{
		Vector3 local = Quaternion.Inverse(rotation) * (target - position);
		if (local.x == 0f)
		{
			return float.PositiveInfinity;
		}
		return Mathf.Abs((local.x * local.x + local.z * local.z) / (2f * local.x));
	}

	/// <summary>
	/// The tightest circle that can be driven at this speed.
	/// </summary>
	public static float GetCircleRadius(float speed, float grip, float gravity)
	{
		return speed * speed / (grip * gravity);
	}

	public static float GetMaxSpeed(float radius, float grip, float gravity)
	{
		return Mathf.Sqrt(grip * gravity * radius);
	}

	/// <summary>
	/// Length of the circle's arc from the position to the target.
	/// </summary>
	public static float GetArcDistance(Vector3 position, Quaternion rotation, Vector3 target)
	{
		Vector3 local = Quaternion.Inverse(rotation) * (target - position);
		float chord = Mathf.Sqrt(local.x * local.x + local.z * local.z);
		if (local.x == 0f)
		{
			return chord;
		}
		// The chord leaves the tangent at half the arc's angle.
		float arcAngle = 2f * Mathf.Atan2(Mathf.Abs(local.x), local.z);
		return chord * chord / (2f * Mathf.Abs(local.x)) * arcAngle;
	}

	/// <summary>
	/// The cornering speed on the circle to the target, or less when braking over the arc at this
	/// deceleration would not reach the target's own limit.
	/// </summary>
	public static float GetMaxSpeed(Vector3 position, Quaternion rotation, Vector3 target, float targetMaxSpeed, float grip, float deceleration, float gravity)
	{
		float cornering = GetMaxSpeed(GetCircleRadius(position, rotation, target), grip, gravity);
		float braking = targetMaxSpeed + GetArcDistance(position, rotation, target) * deceleration;
		return Mathf.Min(cornering, braking);
	}
}
