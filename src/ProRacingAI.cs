using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// <para>The engine created for Pro Racing AI.</para>
/// <para>Includes all logic for calculating the next input given a track and a vehicle's traits.</para>
/// </summary>
[System.Serializable]
public class ProRacingAI
{
	/// <summary>
	/// Contains the representation of the track that the script will use.
	/// </summary>
	public TextAsset trackInformation;

	/// <summary>
	/// The size of the vehicle that AI will drive. This value is used when checking if the vehicle is off track or not.
	/// Also used when avoiding track limits.
	/// </summary>
	public float vehicleSize = 5f;

	/// <summary>
	/// The margin of being out of track before switching to braking
	/// </summary>
	public float marginOfError = 1f;

	public Distance distance;

	public DriverTraits traits;

	public RespawnParameters respawn;

	protected List<RacingLineNode> nodes;
	protected KDTree nodeTree;
	protected float previousTrackPercentage = -1f;

	protected BaseRacingLine racingLine;
	protected Transform transform;
	protected Rigidbody rigidbody;
	protected float trackLength;
	protected float step;
	protected float timeStuck;

	protected bool _isOutOfTrack;
	public bool isOutOfTrack { get { return _isOutOfTrack; } }

	protected float _racingLineDistance;
	public float racingLineDistance { get { return _racingLineDistance; } }

	protected float _driftingTime;
	public float driftingTime { get { return _driftingTime; } }

	protected float _trackPercentage;
	public float trackPercentage { get { return _trackPercentage; } }

	public enum Distance { Distance2D, Distance3D }

	public class InputParameters
	{
		public float throttle;
		public float brake;
		public float steering;
	}

	/// <summary>
	/// Initializes all support structures used to create a racing line.
	/// Must be called before any position/input calculations.
	/// </summary>
	public void Init(Rigidbody r)
	{
		_Init(r);
	}

	/// <summary>
	/// Places the vehicle in the racing line.
	/// Can only be called after Init().
	/// </summary>
	public void Respawn()
	{
		_Respawn();
	}

	/// <summary>
	/// Calculates all the information regarding the driving of the vehicle.
	/// Puts all relevant information in the input parameter.
	/// </summary>
	/// <remarks>
	/// Must not be called before Init()/
	/// </remarks>
	public void GetInput(InputParameters input)
	{
		_GetInput(input);
	}

	/// <summary>
	/// Draws everything that is assist the user to understand how the vehicle is interpreting its environment.
	/// Only gizmos will be drawn.
	/// </summary>
	public void Draw()
	{
		_Draw();
	}

	/// <summary>
	/// Takes the racing line from the JSON asset if one is set, otherwise from a BaseRacingLine in
	/// the scene; with neither, nodeTree stays null and _GetInput does nothing.
	/// </summary>
	protected void _Init(Rigidbody r)
	{
		rigidbody = r;
		transform = r.transform;

		previousTrackPercentage = -1f;

		if (trackInformation == null)
		{
			racingLine = GameObject.FindObjectOfType(typeof(BaseRacingLine)) as BaseRacingLine;
		}
		else
		{
			racingLine = BaseRacingLine.FromJson(trackInformation.text, r.gameObject);

			// The line built from JSON is only used for queries, so its drawing is turned off.
			racingLine.showNodes = false;
			racingLine.showRacingLine = false;
			racingLine.showTrack = false;
			racingLine.showWalls = false;
		}

		if (racingLine != null)
		{
			trackLength = Vector3Spline.instance.GetDistance(racingLine.racingLinePositionControlPoints, racingLine.closedPath, 0f, 1f);

			// Node spacing as a fraction of the lap: marginOfError 1 on a 2000 m line gives step
			// 0.0005 and 2000 nodes. Node index times step maps back to track percentage.
			step = marginOfError / trackLength;

			nodes = new List<RacingLineNode>();

			for (float t = 0f; t < 1f; t += step)
			{
				nodes.Add(racingLine.GetNode(t));
			}

			List<Vector3> positions = new List<Vector3>();

			foreach (RacingLineNode node in nodes)
			{
				positions.Add(node.position);
			}

			// Nearest-node lookups go through this tree, so node indices must stay in the order of
			// nodes.
			nodeTree = KDTree.MakeFromPoints(positions.ToArray());
		}
	}


	/// <summary>
	/// Uses the last tracked percentage when known so a car is not put on a nearer but wrong part
	/// of the line.
	/// </summary>
	protected void _Respawn()
	{
		RacingLineNode node;

		if (previousTrackPercentage >= 0)
		{
			node = racingLine.GetNode(previousTrackPercentage);
		}
		else {
			// first iteration, previous track percentage is unknown
			int id = nodeTree.FindNearest(transform.position);

			node = nodes[id];
		}

		// Lifted by respawnHeightOffset so the body does not start inside the track surface.
		transform.position = node.position + respawn.respawnHeightOffset * Vector3.up;
		transform.rotation = node.rotation;
		// Clears both velocities so the car starts at rest facing along the line.
		rigidbody.velocity = Vector3.zero;
		rigidbody.angularVelocity = Vector3.zero;

		rigidbody.WakeUp();
	}

	protected void _GetInput(InputParameters input)
	{
		if (nodeTree == null)
			return;

		////////////////////////////////////////////////////////
		// UPDATES CAR STATE
		Vector3 velocity = rigidbody.velocity;
		float speed = velocity.magnitude;

		// Distance travelled in one physics step, used below to advance the percentage when the
		// nearest node is rejected.
		float distanceUntilLastFrame = Time.fixedDeltaTime * speed;

		////////////////////////////////////////////////////////
		// FINDS OUT WHICH NODE IT IS CURRENTLY CLOSEST TO
		int id = nodeTree.FindNearest(transform.position);
		// Nearest node index converted to a 0..1 lap fraction; e.g. index 500 with step 0.0005
		// gives 0.25.
		float trackPercentage = id * step;

		// avoids shortcuts
		if (previousTrackPercentage >= 0) // not the first iteration
		{
			// Min(deltaT, 1 - deltaT) measures the jump around the closed loop, so going from 0.98
			// to 0.02 counts as 0.04, not 0.96.
			float deltaT = Mathf.Abs(trackPercentage - previousTrackPercentage);

			// A jump of more than a tenth of the lap is treated as a shortcut; the percentage is
			// instead moved forward by the distance covered this step.
			if (!respawn.allowShortcuts && Mathf.Min(deltaT, 1 - deltaT) > 0.1f)
				trackPercentage = previousTrackPercentage + (distanceUntilLastFrame / trackLength);
		}

		previousTrackPercentage = trackPercentage;

		// gets this node information
		RacingLineNode node = racingLine.GetNode(trackPercentage);

		TrackSector sector = racingLine.sectors[racingLine.GetSectorIndex(trackPercentage)];
		/////////////////////////////////////////////////////////
		// UPDATES DRIVER STYLE
		float grip = 0.5f * sector.gripModifier * (1 + traits.speed);
		// Each style factor is clamped to a small positive value so later divisions and Lerp
		// ranges never see zero or negative input.
		grip = Mathf.Max(0.0001f, grip);

		float deceleration = 0.5f * sector.decelerationModifier * (1 + traits.aggressiveness);
		deceleration = Mathf.Max(0.0001f, deceleration);

		float anticipation = 0.5f * sector.lookAheadDistance * (1 + traits.anticipation);
		anticipation = Mathf.Max(0.0001f, anticipation);

		// Drift begins when the sine of the slip angle exceeds the sine of driftThreshold degrees;
		// 1 degree gives about 0.017.
		float driftStart = Mathf.Sin(Mathf.Deg2Rad * traits.driftThreshold);
		float driftBraking = 0.5f * (1 + traits.driftBraking);
		float driftCounterSteering = 0.5f * (1 + traits.driftCounterSteering);

		// Steering exponent: sensitivity 1 gives k = 1, larger sensitivity brings k toward 0.5 and
		// sharper steering at small angles. Zero sensitivity makes k infinite.
		float k = 0.5f * (1f + (1f / traits.steeringSensibility));


		float gravity = Physics.gravity.magnitude;

		///////////////////////////////////////////////////////
		// CALCULATES MAX TARGET SPEED
		// uses extra nodes, in front, to anticipate
		float anticipationPercentage = trackPercentage + anticipation;
		RacingLineNode laNode = racingLine.GetNode(anticipationPercentage);

		Vector3 position = transform.position;
		Quaternion rotation = transform.rotation;
		Vector3 bestPosition = laNode.position;

		float maxSpeed = MathHelper.GetMaxSpeed(position, rotation, bestPosition, laNode.maxSpeed, grip, deceleration, gravity);

		float targetRadius = MathHelper.GetCircleRadius(position, rotation, bestPosition);
		float maxRadius = MathHelper.GetCircleRadius(speed, grip, gravity);

		Vector3 toTarget = bestPosition - position;
		Vector3 forward = rotation * Vector3.forward;
		Vector3 up = rotation * Vector3.up;

		float angle = MathHelper.GetAngle(forward, toTarget, up);
		float direction = Mathf.Sign(angle);

		// safe targets
		Vector3 toCenter = node.position - position;
		Vector3 nodeForward = node.rotation * Vector3.forward;
		Vector3 nodeUp = node.rotation * Vector3.up;

		Vector3 leftBorderPosition = node.GetLeftBorderPosition();
		Vector3 toLeftBorder = leftBorderPosition - node.position;

		Vector3 rightBorderPosition = node.GetRightBorderPosition();
		Vector3 toRightBorder = rightBorderPosition - node.position;

		Vector3 leftWallPosition = node.GetLeftWallPosition();
		Vector3 toLeftWall = leftWallPosition - node.position;

		Vector3 rightWallPosition = node.GetRightWallPosition();
		Vector3 toRightWall = rightWallPosition - node.position;

		// The sign of this angle tells which side of the line the car is on; negative pairs with
		// the left border, positive with the right.
		float trackAngle = MathHelper.GetAngle(nodeForward, -toCenter, nodeUp); // negative for "upside" (60º) and positive for "downside" (60º)

		float distanceFromCenterPoint;
		float distanceFromLeftBorder;
		float distanceFromRightBorder;
		float distanceFromLeftWall;
		float distanceFromRightWall;

		// calculates the driving distance, based on the distance option
		if (distance == Distance.Distance3D)
		{
			distanceFromCenterPoint = toCenter.magnitude;
			distanceFromLeftBorder = toLeftBorder.magnitude;
			distanceFromRightBorder = toRightBorder.magnitude;
			distanceFromLeftWall = toLeftWall.magnitude;
			distanceFromRightWall = toRightWall.magnitude;
		}
		else {
			distanceFromCenterPoint = Mathf.Sqrt(Mathf.Pow(toCenter.x, 2) + Mathf.Pow(toCenter.z, 2));
			distanceFromLeftBorder = Mathf.Sqrt(Mathf.Pow(toLeftBorder.x, 2) + Mathf.Pow(toLeftBorder.z, 2));
			distanceFromRightBorder = Mathf.Sqrt(Mathf.Pow(toRightBorder.x, 2) + Mathf.Pow(toRightBorder.z, 2));
			distanceFromLeftWall = Mathf.Sqrt(Mathf.Pow(toLeftWall.x, 2) + Mathf.Pow(toLeftWall.z, 2));
			distanceFromRightWall = Mathf.Sqrt(Mathf.Pow(toRightWall.x, 2) + Mathf.Pow(toRightWall.z, 2));
		}

		////////////////////////////////////////////////////////
		// CALCULATES WHEN TO ACCEL OR BRAKE
		float speedGreen;
		float speedYellow;
		float speedRed;

		////////////////////////////////////////////////////////
		// GETS THE INPUTS
		// considers time need to react
		if (Mathf.Abs(angle) < 90 || speed * 3.6 > 10)
		{
			// Full throttle below 90% of the max speed, throttle fades out up to 105%, brake
			// builds up to 110%, full brake beyond.
			speedGreen = 0.9f * maxSpeed;
			speedYellow = 1.05f * maxSpeed;
			speedRed = 1.1f * maxSpeed;

			// accel as much as possible (needed for "low resolution" racing lines, where the first node does not point exactly to the end of the corner

			if (speed < speedGreen)
			{
				input.throttle = 1;
				input.brake = 0;
			}
			else if (speedGreen <= speed && speed < speedYellow)
			{
				input.throttle = Mathf.Lerp(1, 0,
					Mathf.InverseLerp(speedGreen, speedYellow, speed));
				input.brake = 0;
			}
			else if (speedYellow <= speed && speed < speedRed)
			{
				input.throttle = 0;
				input.brake = Mathf.Lerp(0, 1,
					Mathf.InverseLerp(speedYellow, speedRed, speed));
			}
			else
			{
				input.throttle = 0;
				input.brake = 1;
			}

			// When the tightest circle reachable at this speed is wider than the one needed to
			// reach the target, steering is held at full lock.
			if (maxRadius > targetRadius)
			{
				// target Speed < current Speed
				input.steering = Mathf.Sign(angle);
			}
			else
			{
				// Sine of the angle raised to k gives 0 straight ahead and 1 at 90 degrees; e.g.
				// 30 degrees with k = 1 gives 0.5.
				input.steering = direction * Mathf.Pow(Mathf.Abs(Mathf.Sin(angle * Mathf.Deg2Rad)), k);
			}

			// avoid track limits
			if (traits.avoidTrackLimits && distanceFromCenterPoint > (vehicleSize / 4f))
			{
				float braking = 0.1f * traits.trackLimitsBraking;
				float steering = traits.trackLimitsSteering;

				if (trackAngle < 0 && distanceFromCenterPoint > distanceFromLeftBorder * 0.75f)
				{
					// 0 at three quarters of the border distance, 1 at three quarters of the wall
					// distance; throttle, brake and steering are pushed back toward the line in
					// between.
					float percentage = Mathf.InverseLerp(distanceFromLeftBorder * 0.75f, distanceFromLeftWall * 0.75f, distanceFromCenterPoint);

					input.throttle *= Mathf.Lerp(1f, 1f - braking, percentage);
					input.brake *= Mathf.Lerp(1f, 1f + braking, percentage);
					input.steering += Mathf.Lerp(0f, steering, percentage);
				}
				else if (trackAngle > 0 && distanceFromCenterPoint > distanceFromRightBorder * 0.75f)
				{
					float percentage = Mathf.InverseLerp(distanceFromRightBorder * 0.75f, distanceFromRightWall * 0.75f, distanceFromCenterPoint);

					input.throttle *= Mathf.Lerp(1f, 1f - braking, percentage);
					input.brake *= Mathf.Lerp(1f, 1f + braking, percentage);
					input.steering -= Mathf.Lerp(0f, steering, percentage);
				}
			}
		}
		// bends backwards
		else if (angle < -float.Epsilon)
		{
			if (Mathf.Abs(MathHelper.GetAngle(forward, toCenter, up)) < 40)
			{
				input.throttle = 1;
				input.brake = 0;
				input.steering = -1;
			}
			else {
				input.throttle = 0;
				input.brake = 1;
				input.steering = 1;
			}
		}
		else if (angle > float.Epsilon)
		{
			if (Mathf.Abs(MathHelper.GetAngle(forward, toCenter, up)) < 40)
			{
				input.throttle = 1;
				input.brake = 0;
				input.steering = 1;
			}
			else {
				input.throttle = 0;
				input.brake = 1;
				input.steering = -1;
			}
		}

		if (speed > 4f)
		{
			// drift (allowed to sideslip)
			float normalizedAngle = Mathf.Sin(Mathf.Deg2Rad * MathHelper.GetAngle(forward, velocity, up));

			// Sideslip above the threshold cuts throttle, adds brake and countersteers in
			// proportion to the slip, and adds to the drift timer.
			if (Mathf.Abs(normalizedAngle) > driftStart)
			{
				float amount = driftBraking * normalizedAngle;

				input.throttle = Mathf.Min(input.throttle, 0.5f * Mathf.Abs(1 - amount));
				input.brake = Mathf.Max(input.brake, 0.5f * Mathf.Abs(amount));

				input.steering += driftCounterSteering * normalizedAngle;

				_driftingTime += Time.fixedDeltaTime;
			}
			else {
				_driftingTime = 0f;
			}
		}
		else {
			_driftingTime = 0f;
		}

		// respawn on stucked
		if (respawn.respawnOnStuck && speed < (respawn.maxRespawnSpeed / 3.6f))
		{
			timeStuck += Time.fixedDeltaTime;
		}
		else {
			timeStuck = 0;
		}

		// respawns, if needed
		if ((respawn.respawnOnStuck && timeStuck > respawn.timeTillRespawn) ||
			(respawn.respawnOutOfLimits && ((trackAngle < 0 && distanceFromCenterPoint > distanceFromLeftWall) || (trackAngle > 0 && distanceFromCenterPoint > distanceFromRightWall))))
		{
			Respawn();
			timeStuck = 0;
		}

		////////////////////////////////////////////////////////
		// SAVE DATA
		_trackPercentage = trackPercentage;

		_racingLineDistance = distanceFromCenterPoint;

		// Off track means past the border on the side the car is on; it is set after any respawn
		// in this call, so it reflects the position from before that respawn.
		_isOutOfTrack = (trackAngle < 0 && distanceFromCenterPoint > distanceFromLeftBorder) || (trackAngle > 0 && distanceFromCenterPoint > distanceFromRightBorder);
	}

	/// <summary>
	/// Draws the node chain, a red line to the look-ahead target and a blue line to the nearest
	/// node, using the same maths as _GetInput without the shortcut check.
	/// </summary>
	protected void _Draw()
	{
		if (racingLine != null && nodes != null)
		{
			Gizmos.color = Color.cyan;
			for (int i = 0; i < nodes.Count - 1; i++)
			{
				Gizmos.DrawLine(nodes[i].position,
					nodes[i + 1].position);
			}

			// finds closes node
			int nodeIndex = nodeTree.FindNearest(transform.position);
			float trackPercentage = nodeIndex * step;
			RacingLineNode node = racingLine.GetNode(trackPercentage);
			TrackSector sector = racingLine.sectors[racingLine.GetSectorIndex(trackPercentage)];

			// calculates positions
			float anticipation = 0.5f * sector.lookAheadDistance * (1 + traits.anticipation);

			float targetPosition = trackPercentage + anticipation;
			RacingLineNode targetNode = racingLine.GetNode(targetPosition);

			Vector3 position = transform.position;
			Vector3 target = targetNode.position;

			// draws information of speed constraint
			Gizmos.color = Color.red;
			Gizmos.DrawLine(position, target);

			// draws vector between current position and closest node
			Gizmos.color = Color.blue;
			Gizmos.DrawLine(position, node.position);
		}
	}
}
