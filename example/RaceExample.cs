/*
 * Stands in for the engine around a small race. It builds the scene from the track JSON file named
 * on the command line and sends Start to every object it made. It then repeats fixed steps until
 * each car has completed the set laps or 900 s of simulated time have passed. Each step advances
 * the clock, sends FixedUpdate, moves each car by its velocity and delivers OnTriggerEnter when a
 * car comes within 12 m of a checkpoint or the start collider. It prints each car's laps and the
 * gizmo counts, and exits with 0 when all cars finished, 1 when not, and 2 on a wrong argument
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Plays the engine's part for a scene holding a track, two AI cars, four checkpoints, a start
/// collider and a checkpoint manager, and runs a three-lap race at a fixed step.
/// </summary>
public static class RaceExample
{
	/// <summary>
	/// Trigger contact is a distance test on object positions alone: a car is inside while its
	/// position is under 12 m from the trigger's.
	/// </summary>
	private const float TriggerRadius = 12f;
	private const float TimeCap = 900f;

	private static readonly List<GameObject> scene = new List<GameObject>();

	public static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: dotnet run --project example -- <track.json>");
			return 2;
		}
		string json = File.ReadAllText(args[0]);

		BaseRacingLine track = BaseRacingLine.FromJson(json, Make("track"));

		// The first car takes the track as JSON; the second finds the scene's racing line.
		List<Rigidbody> cars = new List<Rigidbody>
		{
			MakeCar("car 1", new TextAsset(json), track.GetNode(0f)),
			MakeCar("car 2", null, track.GetNode(0.985f))
		};

		List<Collider> checkpoints = new List<Collider>();
		foreach (float t in new float[] { 0.25f, 0.5f, 0.75f, 1f })
		{
			checkpoints.Add(MakeTrigger("checkpoint " + t, track.GetNode(t).position));
		}

		// The manager's Awake has already run inside AddComponent, so these fields are set after
		// it but before Start is sent below.
		BaseCheckpointManager manager = Make("manager").AddComponent<CheckpointManager>();
		manager.vehicles = cars;
		manager.checkpoints = checkpoints;
		manager.startTimeCollider = MakeTrigger("start", track.GetNode(0f).position);
		manager.laps = 3;

		Send("Start", null);

		// The start collider is last in the list, so within one step a car's checkpoint entries
		// are delivered before its start entry.
		List<Collider> triggers = new List<Collider>(checkpoints) { manager.startTimeCollider };
		HashSet<(Rigidbody, Collider)> inside = new HashSet<(Rigidbody, Collider)>();
		// Laps are counted from 0, so with laps = 3 a car is done when its last completed lap is
		// 2.
		while (Time.fixedTime < TimeCap && !cars.TrueForAll(car => manager.GetLastCompletedLap(car) == manager.laps - 1))
		{
			// The clock moves first, so the first FixedUpdate already sees fixedTime 0.02; the 900
			// s cap allows at most 45000 steps.
			Time.fixedTime += Time.fixedDeltaTime;
			Send("FixedUpdate", null);
			foreach (Rigidbody car in cars)
			{
				// Nothing here simulates physics, so the car moves by the velocity its FixedUpdate
				// has just set; at 0.02 s per step, a car at 50 m/s advances 1 m.
				car.transform.position += car.velocity * Time.fixedDeltaTime;

				foreach (Collider trigger in triggers)
				{
					bool within = Vector3.Distance(car.transform.position, trigger.transform.position) < TriggerRadius;
					// The pair set makes OnTriggerEnter fire once per entry: Add gives false while
					// the car stays inside, and leaving removes the pair so the next lap fires
					// again.
					if (within && inside.Add((car, trigger)))
					{
						trigger.gameObject.SendMessage("OnTriggerEnter", car.collider);
					}
					else if (!within)
					{
						inside.Remove((car, trigger));
					}
				}
			}
		}

		bool finished = true;
		foreach (Rigidbody car in cars)
		{
			Console.WriteLine(car.name + ":");
			for (int lap = 0; lap <= manager.GetLastCompletedLap(car); lap++)
			{
				Console.WriteLine("  lap {0}: {1:F2} s", lap + 1, manager.GetLapTime(car, lap));
			}
			Console.WriteLine("  best lap: {0} ({1:F2} s), total time: {2:F2} s", manager.GetBestLap(car) + 1, manager.GetBestLapTime(car), manager.GetTotalTime(car));
			finished &= manager.GetLastCompletedLap(car) == manager.laps - 1;
		}

		Send("OnDrawGizmos", null);
		Console.WriteLine("gizmos: {0} lines, {1} spheres", Gizmos.lines.Count, Gizmos.spheres.Count);

		if (!finished)
		{
			Console.Error.WriteLine("the race did not finish within {0} s", TimeCap);
			return 1;
		}
		return 0;
	}

	private static GameObject Make(string name)
	{
		GameObject go = new GameObject(name);
		scene.Add(go);
		return go;
	}

	/// <summary>
	/// A car on the line at that node, with its AI set up as the engine's serializer would.
	/// </summary>
	private static Rigidbody MakeCar(string name, TextAsset trackInformation, RacingLineNode node)
	{
		GameObject go = Make(name);
		go.transform.position = node.position;
		go.transform.rotation = node.rotation;
		go.AddComponent<Collider>();
		ExampleCar car = go.AddComponent<ExampleCar>();
		car.ai = new ProRacingAI();
		car.ai.trackInformation = trackInformation;
		car.ai.traits = new DriverTraits();
		car.ai.respawn = new RespawnParameters();
		car.ai.respawn.respawnOnStuck = true;
		car.ai.respawn.respawnOutOfLimits = true;
		// The Rigidbody is added last, but the car reads its rigidbody property only when Start
		// and FixedUpdate run, so it is there by then.
		return go.AddComponent<Rigidbody>();
	}

	private static Collider MakeTrigger(string name, Vector3 position)
	{
		GameObject go = Make(name);
		go.transform.position = position;
		return go.AddComponent<Collider>();
	}

	private static void Send(string message, object value)
	{
		// Only objects made through Make get these messages, in the order they were made.
		foreach (GameObject go in scene)
		{
			go.SendMessage(message, value);
		}
	}
}
