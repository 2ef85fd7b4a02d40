/*
 * Trigger script on the start collider. When a listed vehicle enters, found through the collider
 * or its nearest parent with a Rigidbody, it reports the current fixed time to the manager as that
 * vehicle's race start.
 */
using UnityEngine;
using System.Collections.Generic;

public class BaseStartTimeCollider : MonoBehaviour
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

	public void OnTriggerEnter(Collider other)
	{
		_OnTriggerEnter(other);
	}
	public void _OnTriggerEnter(Collider other)
	{
		Rigidbody car = other.rigidbody;

		for (Transform parent = other.transform.parent; car == null && parent != null; parent = parent.parent)
		{
			car = parent.rigidbody;
		}

		if (_collider != null && vehicles != null && vehicles.Contains(car))
		{
			BaseCheckpointManager.instance.RegisterStartOfRace(car, Time.fixedTime);
		}
	}
}
