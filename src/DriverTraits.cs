/*
 * Serializable tuning values for the AI driver. All floats default to 1, and track-limit avoidance
 * starts enabled.
 */
using UnityEngine;

[System.Serializable]
public class DriverTraits
{
	public float speed = 1f;
	public float aggressiveness = 1f;
	public float anticipation = 1f;
	public float steeringSensibility = 1f;
	public float driftThreshold = 1f;
	public float driftBraking = 1f;
	public float driftCounterSteering = 1f;
	public bool avoidTrackLimits = true;
	public float trackLimitsBraking = 1f;
	public float trackLimitsSteering = 1f;
}
