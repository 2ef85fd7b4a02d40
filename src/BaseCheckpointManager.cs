/*
 * Tracks race progress for a list of vehicles through an ordered list of checkpoint colliders. At
 * Start it builds one record per vehicle and attaches trigger scripts to each checkpoint and to
 * the optional start collider. Those scripts call back through the static instance to record start
 * times and checkpoint crossings. All lap, sector and total times are differences between the
 * stored fixed-time stamps.
 */
using UnityEngine;
using System.Collections.Generic;

public class BaseCheckpointManager : MonoBehaviour
{
	public List<Rigidbody> vehicles;
	public List<Collider> checkpoints;
	public int laps = 3;
	public Collider startTimeCollider;

	/// <summary>
	/// Keyed by vehicle. laps[n][c] is the absolute Time.fixedTime at which checkpoint c was passed
	/// on lap n.
	/// </summary>
	protected Dictionary<Rigidbody, RaceInformation> info = new Dictionary<Rigidbody, RaceInformation>();

	protected class RaceInformation
	{
		public Rigidbody vehicle;
		public float? startTime;
		public List<List<float?>> laps;
	}

	private static BaseCheckpointManager _instance;
	private static string goName = "CheckpointManager";
	/// <summary>
	/// Creates a manager GameObject on first use when none exists, so trigger scripts can reach it
	/// before any manager has awoken.
	/// </summary>
	public static BaseCheckpointManager instance {
		get {
			if (_instance == null)
				Init();
			return _instance;
		}
	}

	private static bool isShuttingDown = false;
	private static void Init()
	{
		// Once quitting has begun, no replacement is created, so the getter can return null during
		// shutdown.
		if (!isShuttingDown)
		{
			// kill old, if exists
			if (_instance != null)
			{
				Destroy(_instance.gameObject);
			}

			// create new
			GameObject go = new GameObject(goName);
			// The component is added by the script name "CheckpointManager". The as-cast leaves
			// _instance null unless that script is a BaseCheckpointManager.
			_instance = go.AddComponent("CheckpointManager") as BaseCheckpointManager;
		}
	}

	protected void Awake()
	{
		_Awake();
	}
	protected void _Awake()
	{
		Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
		// The first manager to wake becomes the instance. A later one destroys every manager
		// GameObject except the instance's, including its own.
		if (_instance == null)
		{
			_instance = this;
		}
		else
		{
			foreach (BaseCheckpointManager ckm in FindObjectsOfType(typeof(BaseCheckpointManager)))
			{
				if (_instance.gameObject != ckm.gameObject)
				{
					Destroy(ckm.gameObject);
				}
			}
		}
	}

	protected void OnApplicationQuit()
	{
		_OnApplicationQuit();
	}
	protected void _OnApplicationQuit()
	{
		isShuttingDown = true;
	}

	protected void Start()
	{
		_Start();
	}
	protected void _Start()
	{
		// Records must exist before start times are written below, because info[car] throws for a
		// vehicle with no entry.
		InitializeLapInformation();
		SetCheckpointColliders();

		if (startTimeCollider != null)
		{
			SetStartTimeCollider();
		}
		else {
			foreach (Rigidbody car in vehicles)
			{
				info[car].startTime = Time.fixedTime;
			}
		}
	}

	protected void InitializeLapInformation()
	{
		if (vehicles == null) 
			vehicles = new List<Rigidbody>();
		
		foreach (Rigidbody car in vehicles)
		{
			info[car] = new RaceInformation();
			info[car].vehicle = car;
			info[car].startTime = null;
			info[car].laps = new List<List<float?>>();
		}
	}

	protected void SetCheckpointColliders()
	{
		string checkpointScript = "Checkpoint";

		if (checkpoints == null) 
			checkpoints = new List<Collider>();
		foreach (Collider col in checkpoints)
		{
			if (col != null)
			{
				GameObject go = col.gameObject;

				// An existing Checkpoint script keeps its own vehicles list. A newly added one
				// gets this manager's list object itself.
				BaseCheckpoint checkpoint = go.GetComponent(checkpointScript) as BaseCheckpoint;

				if (checkpoint == null)
				{
					checkpoint = (BaseCheckpoint)go.AddComponent(checkpointScript);

					checkpoint.vehicles = vehicles;
				}

				col.isTrigger = true;

				// Unity does not use non-convex mesh colliders as triggers, so mesh checkpoints
				// are forced convex.
				if (col is MeshCollider)
				{
					(col as MeshCollider).convex = true;
				}
			}
		}
	}

	protected void SetStartTimeCollider()
	{
		if (startTimeCollider != null)
		{
			string startTimeScript = "StartTimeCollider";

			BaseStartTimeCollider startTime = startTimeCollider.gameObject.GetComponent(startTimeScript) as BaseStartTimeCollider;

			if (startTime == null)
			{
				startTime = (BaseStartTimeCollider)startTimeCollider.gameObject.AddComponent(startTimeScript);

				startTime.vehicles = vehicles;
			}

			startTimeCollider.isTrigger = true;

			if (startTimeCollider is MeshCollider)
			{
				(startTimeCollider as MeshCollider).convex = true;
			}
		}
	}

	public float? GetBestLapTime(Rigidbody car)
	{
		return _GetBestLapTime(car);
	}
	protected float? _GetBestLapTime(Rigidbody car)
	{
		return _GetLapTime(car, _GetBestLap(car));
	}

	public int GetBestLap(Rigidbody car)
	{
		return _GetBestLap(car);
	}
	protected int _GetBestLap(Rigidbody car)
	{
		// Returns -1 when there is no start time or no finished lap. Because the comparison is
		// strict, a tie keeps the earlier lap.
		int bestLap = -1;

		float bestLapTime = float.PositiveInfinity;

		if (info.ContainsKey(car))
		{
			float? startTime = info[car].startTime;

			if (startTime != null)
			{
				int lastCompletedLap = _GetLastCompletedLap(car);

				for (int lap = 0; lap <= lastCompletedLap; lap++)
				{
					float? lapTime = _GetLapTime(car, lap);

					if (lapTime != null)
					{
						if (lapTime < bestLapTime)
						{
							bestLapTime = (float)lapTime;
							bestLap = lap;
						}
					}
				}
			}
		}

		return bestLap;
	}

	public int GetCurrentLap(Rigidbody car)
	{
		return _GetCurrentLap(car);
	}
	protected int _GetCurrentLap(Rigidbody car)
	{
		return _GetLastCompletedLap(car) + 1;
	}

	public float? GetLapTime(Rigidbody car, int lap)
	{
		return _GetLapTime(car, lap);
	}
	protected float? _GetLapTime(Rigidbody car, int lap)
	{
		float? lapTime = null;

		if (info.ContainsKey(car))
		{
			RaceInformation rInfo = info[car];

			if (rInfo.startTime != null && lap >= 0 && lap <= _GetLastCompletedLap(car))
			{
				// Only the last checkpoint's stamp ends a lap. For example, a start at 10, lap 0
				// ending at 70 and lap 1 at 125 give 60 and 55.
				int endSector = checkpoints.Count - 1;

				if (lap == 0)
				{
					lapTime = rInfo.laps[lap][endSector] - rInfo.startTime;
				}
				else {
					lapTime = rInfo.laps[lap][endSector] - rInfo.laps[lap - 1][endSector];
				}
			}
		}

		return lapTime;
	}

	public int GetLastCompletedLap(Rigidbody car)
	{
		return _GetLastCompletedLap(car);
	}
	protected int _GetLastCompletedLap(Rigidbody car)
	{
		int lastCompletedLap = -1;

		if (info.ContainsKey(car))
		{
			RaceInformation rInfo = info[car];

			if (rInfo.startTime != null)
			{
				lastCompletedLap = rInfo.laps.Count - 1;

				// A partly driven last lap does not count. With 3 checkpoints, laps [[a,b,c],[d]]
				// give 1, then [d] has 1 < 3, so the result is 0.
				if (lastCompletedLap >= 0 && rInfo.laps[lastCompletedLap].Count < checkpoints.Count)
					lastCompletedLap--;
			}
		}
		
		return lastCompletedLap;
	}

	public int GetLastCompletedSector(Rigidbody car)
	{
		return _GetLastCompletedSector(car);
	}
	protected int _GetLastCompletedSector(Rigidbody car)
	{
		int lastCompletedSector = -1;

		if (info.ContainsKey(car))
		{
			RaceInformation rInfo = info[car];

			if (rInfo.startTime != null)
			{
				int currentLap = rInfo.laps.Count - 1;

				if (currentLap >= 0)
				{
					// Counts only the newest lap's stamps, so the first crossing of a new lap
					// resets this from the last index to 0.
					lastCompletedSector = rInfo.laps[currentLap].Count - 1;
				}
			}
		}
		
		return lastCompletedSector;
	}

	public float? GetSectorTime(Rigidbody car, int lap, int sector)
	{
		return _GetSectorTime(car, lap, sector);
	}
	protected float? _GetSectorTime(Rigidbody car, int lap, int sector)
	{
		float? sectorTime = null;

		if (info.ContainsKey(car))
		{
			RaceInformation rInfo = info[car];

			if (rInfo.startTime != null)
			{
				if (lap >= 0 &&
					lap < rInfo.laps.Count &&
					rInfo.laps[lap] != null &&
					rInfo.laps[lap].Count > sector)
				{
					int endSector = checkpoints.Count - 1;

					// The first sector is timed from the race start on lap 0, or from the previous
					// lap's final checkpoint on later laps. Other sectors are timed from the
					// previous checkpoint.
					if (lap == 0 && sector == 0)
					{
						sectorTime = rInfo.laps[lap][sector] - rInfo.startTime;
					}
					else if (sector == 0)
					{
						sectorTime = rInfo.laps[lap][sector] - rInfo.laps[lap - 1][endSector];
					}
					else {
						sectorTime = rInfo.laps[lap][sector] - rInfo.laps[lap][sector - 1];
					}
				}
			}
		}

		return sectorTime;
	}

	public float? GetStartTime(Rigidbody car)
	{
		return _GetStartTime(car);
	}
	protected float? _GetStartTime(Rigidbody car)
	{
		float? startTime = null;

		if (info.ContainsKey(car))
		{
			startTime = info[car].startTime;
		}

		return startTime;
	}

	public float? GetTotalTime(Rigidbody car)
	{
		return _GetTotalTime(car);
	}
	protected float? _GetTotalTime(Rigidbody car)
	{
		// Until the final sector of the final lap is recorded, the overload below returns the
		// running time instead.
		return _GetTotalTime(car, laps - 1, checkpoints.Count - 1);
	}

	public float? GetTotalTime(Rigidbody car, int lap, int sector)
	{
		return _GetTotalTime(car, lap, sector);
	}
	protected float? _GetTotalTime(Rigidbody car, int lap, int sector)
	{
		float? totalTime = null;

		if (info.ContainsKey(car))
		{
			RaceInformation rInfo = info[car];

			if (rInfo.startTime != null)
			{
				int currentLap = _GetLastCompletedLap(car);

				// For a completed lap, returns the stamp minus the start time. For an unfinished
				// lap, returns the time elapsed since the start, whatever sector was asked for.
				if (lap <= currentLap)
				{
					totalTime = (rInfo.laps[lap][sector] != null) ? rInfo.laps[lap][sector] - rInfo.startTime.Value : null;
				}
				else {
					totalTime = Time.fixedTime - rInfo.startTime.Value;
				}
			}
		}

		return totalTime;
	}

	public void RegisterCheckpoint(Rigidbody car, Collider checkpoint)
	{
		_RegisterCheckpoint(car, checkpoint);
	}
	protected void _RegisterCheckpoint(Rigidbody car, Collider checkpoint)
	{
		// Ignores unknown cars, cars not yet started and colliders not in the checkpoints list.
		if (car != null && checkpoint != null && vehicles.Contains(car))
		{
			RaceInformation rInfo = info[car];

			if (rInfo.startTime == null)
				return;

			int checkpointId = checkpoints.IndexOf(checkpoint);
			if (checkpointId < 0)
				return;

			int currentLap = _GetCurrentLap(car);
			int lastCompletedSector = _GetLastCompletedSector(car);
			int maxSectorId = checkpoints.Count - 1;

			// first, or new, lap
			if ((currentLap == 0 && lastCompletedSector < 0) ||
				(currentLap > 0 && currentLap < laps && lastCompletedSector == maxSectorId))
			{
				if (checkpointId == 0)
				{
					rInfo.laps.Add(new List<float?>());
					// currentLap equals the new list's index here, because every earlier lap is
					// complete.
					rInfo.laps[currentLap].Add(Time.fixedTime);
				}
			}
			else if (checkpointId == (lastCompletedSector + 1))
			{
				rInfo.laps[currentLap].Add(Time.fixedTime);
			}
		}
	}

	public void RegisterStartOfRace(Rigidbody car, float time)
	{
		_RegisterStartOfRace(car, time);
	}
	protected void _RegisterStartOfRace(Rigidbody car, float time)
	{
		if (car != null && vehicles.Contains(car) && info.ContainsKey(car))
		{
			float? startTime = info[car].startTime;

			// Only the first report counts, so passing the start collider again doesn't restart
			// the clock.
			if (startTime == null)
			{
				info[car].startTime = time;
			}
		}
	}

	public void Reset()
	{
		_Reset();
	}
	public void _Reset()
	{
		if (info != null)
		{
			info.Clear();
		}

		// Rebuilds every record with a null start time. With no start collider, the clocks restart
		// immediately.
		_Start();
	}
}
