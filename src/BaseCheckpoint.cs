/*
 * Trigger script for one checkpoint collider: when a listed vehicle enters it, the script passes
 * that vehicle and this collider to the checkpoint manager.
 */
using UnityEngine;
using System.Collections.Generic;

public class BaseCheckpoint : MonoBehaviour
{
	public List<Rigidbody> vehicles;

	protected Collider _collider;

	protected void Awake()
	{
		_Awake();
	}
	protected void _Awake()
	{
		_collider = collider;
	}

	protected void OnTriggerEnter(Collider other)
	{
		_OnTriggerEnter(other);
	}
	protected void _OnTriggerEnter(Collider other)
	{
		Rigidbody car = other.rigidbody;

		// Climbs the parents until one has a Rigidbody, so a car's child colliders count too.
		for (Transform parent = other.transform.parent; car == null && parent != null; parent = parent.parent)
		{
			car = parent.rigidbody;
		}

		if (_collider != null && vehicles != null && vehicles.Contains(car))
		{
			BaseCheckpointManager.instance.RegisterCheckpoint(car, _collider);
		}
	}
}
