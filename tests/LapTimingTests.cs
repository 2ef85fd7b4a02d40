/*
 * Runs a one-car race over three checkpoints and checks the lap, sector and total times the
 * manager derives. Each trigger entry first sets the engine clock, so every recorded time is
 * known. StartRace sets up the shared manager instance and sends it Start; Enter then plays the
 * car's crossings.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class LapTimingTests : SceneTest
{
	private readonly Rigidbody car;
	private readonly List<Collider> checkpoints = new List<Collider>();

	public LapTimingTests()
	{
		car = new GameObject("car").AddComponent<Rigidbody>();
		car.gameObject.AddComponent<Collider>();
		for (int i = 0; i < 3; i++)
		{
			checkpoints.Add(new GameObject("checkpoint " + i).AddComponent<Collider>());
		}
	}

	/// <summary>
	/// Sets up the shared manager for a two-lap race. With no start collider, the tests expect the
	/// race to start at the clock's value when Start runs, which is zero here.
	/// </summary>
	private BaseCheckpointManager StartRace(Collider startTimeCollider = null)
	{
		BaseCheckpointManager manager = BaseCheckpointManager.instance;
		manager.vehicles = new List<Rigidbody> { car };
		manager.checkpoints = checkpoints;
		manager.laps = 2;
		manager.startTimeCollider = startTimeCollider;
		// Start is sent only after the fields are set, since the tests expect it to make each
		// listed checkpoint a trigger with a Checkpoint component.
		manager.gameObject.SendMessage("Start");
		return manager;
	}

	/// <summary>
	/// The car enters the trigger at that time, as the engine reports it.
	/// </summary>
	private void Enter(Collider trigger, float time)
	{
		// The clock is set before the message so that the trigger handler records this time.
		Time.fixedTime = time;
		trigger.gameObject.SendMessage("OnTriggerEnter", car.collider);
	}

	[Fact]
	public void TimesTwoLapsOverThreeCheckpoints()
	{
		BaseCheckpointManager manager = StartRace();
		Assert.Same(manager, Object.FindObjectOfType(typeof(CheckpointManager)));
		Assert.All(checkpoints, c => Assert.True(c.isTrigger && c.gameObject.GetComponent<Checkpoint>() != null));

		Enter(checkpoints[0], 10f);
		Assert.Equal(0, manager.GetCurrentLap(car));
		Assert.Equal(0, manager.GetLastCompletedSector(car));
		Assert.Equal(-1, manager.GetLastCompletedLap(car));
		Time.fixedTime = 12f;
		Assert.Equal(12f, manager.GetTotalTime(car));
		Enter(checkpoints[1], 20f);
		Enter(checkpoints[2], 30f);
		Enter(checkpoints[0], 38f);
		Enter(checkpoints[1], 45f);
		Enter(checkpoints[2], 55f);

		Assert.Equal(2, manager.GetCurrentLap(car));
		Assert.Equal(1, manager.GetLastCompletedLap(car));
		Assert.Equal(2, manager.GetLastCompletedSector(car));
		// Lap 0 runs from the start at 0 to checkpoint 2 at 30. Lap 1 runs from 30 to 55, giving
		// 25, the best lap. Sector 0 of lap 1 is 38 − 30 = 8 and sector 2 is 55 − 45 = 10.
		Assert.Equal(30f, manager.GetLapTime(car, 0));
		Assert.Equal(25f, manager.GetLapTime(car, 1));
		Assert.Equal(1, manager.GetBestLap(car));
		Assert.Equal(25f, manager.GetBestLapTime(car));
		Assert.Equal(10f, manager.GetSectorTime(car, 0, 0));
		Assert.Equal(8f, manager.GetSectorTime(car, 1, 0));
		Assert.Equal(10f, manager.GetSectorTime(car, 1, 2));
		Assert.Equal(55f, manager.GetTotalTime(car));
		Assert.Equal(30f, manager.GetTotalTime(car, 0, 2));

		// A second manager in the scene gives way to the first.
		CheckpointManager other = new GameObject("other").AddComponent<CheckpointManager>();
		// Unity's overloaded equality makes a destroyed component compare equal to null.
		Assert.True(other == null);
		Assert.Same(manager, BaseCheckpointManager.instance);
	}

	[Fact]
	public void IgnoresCheckpointsOutOfOrderOrBeforeTheStart()
	{
		Collider start = new GameObject("start").AddComponent<MeshCollider>();
		BaseCheckpointManager manager = StartRace(start);
		Assert.True(start.isTrigger && ((MeshCollider)start).convex);

		// Checkpoint entries are not counted until the start collider has been crossed.
		Enter(checkpoints[0], 1f);
		Assert.Null(manager.GetStartTime(car));
		Assert.Equal(-1, manager.GetLastCompletedSector(car));

		Enter(start, 5f);
		// A second crossing of the start leaves the start time at 5.
		Enter(start, 7f);
		Assert.Equal(5f, manager.GetStartTime(car));

		// Checkpoints 1 and 2 arrive out of order and are ignored. Only checkpoint 0 at 9 counts,
		// so sector 0 is 9 − 5 = 4.
		Enter(checkpoints[1], 8f);
		Enter(checkpoints[0], 9f);
		Enter(checkpoints[2], 10f);
		Assert.Equal(0, manager.GetLastCompletedSector(car));
		Assert.Equal(4f, manager.GetSectorTime(car, 0, 0));
		Assert.Null(manager.GetSectorTime(car, 0, 1));
	}

	[Fact]
	public void CurrentLapHasNoSectorTimeBeforeItsFirstCheckpoint()
	{
		BaseCheckpointManager manager = StartRace();
		Assert.Null(manager.GetSectorTime(car, 0, 0));
		foreach (Collider checkpoint in checkpoints)
		{
			Enter(checkpoint, 10f);
		}

		Assert.Equal(1, manager.GetCurrentLap(car));
		// All three checkpoints at 10 complete lap 0, and lap 1 has not reached a checkpoint, so
		// its sector 0 has no time yet.
		Assert.Null(manager.GetSectorTime(car, 1, 0));
	}

	[Fact]
	public void ResetStartsOver()
	{
		BaseCheckpointManager manager = StartRace();
		Enter(checkpoints[0], 10f);
		Enter(checkpoints[1], 20f);

		Time.fixedTime = 25f;
		manager.Reset();

		// Reset takes the clock at 25 as the new start and clears the sectors, so checkpoint 0 at
		// 31 gives 6.
		Assert.Equal(25f, manager.GetStartTime(car));
		Assert.Equal(-1, manager.GetLastCompletedSector(car));
		Enter(checkpoints[0], 31f);
		Assert.Equal(6f, manager.GetSectorTime(car, 0, 0));
	}
}
