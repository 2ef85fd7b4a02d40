/*
 * Serializable respawn settings. All three flags start false, so no respawn behaviour is on by
 * default.
 */
using UnityEngine;

[System.Serializable]
public class RespawnParameters
{
	public bool respawnOutOfLimits;
	public bool allowShortcuts;
	public bool respawnOnStuck;

	public float timeTillRespawn = 3;
	public float maxRespawnSpeed = 5; // km/h
	public float respawnHeightOffset = 1;
}
