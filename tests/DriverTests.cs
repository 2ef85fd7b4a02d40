/*
 * Checks ProRacingAI's outputs on a bare car with no car model. Each test makes a driver with
 * Driver, sets the car's pose and velocity with Place and calls GetInput. It then checks the
 * throttle, brake and steering written into input and the AI's state. The car moves only when a
 * test places it or the AI respawns it, so each call sees the state set just before.
 */
using UnityEngine;
using Xunit;

public class DriverTests : SceneTest
{
	private readonly ProRacingAI.InputParameters input = new ProRacingAI.InputParameters();
	private Rigidbody car;

	/// <summary>
	/// A car on its own object, its AI made as the engine's serializer would and initialised.
	/// </summary>
	private ProRacingAI Driver(string trackInformation, float marginOfError = 1f)
	{
		// The car field is replaced on each call, so Place and later checks act on the newest
		// driver's car.
		car = new GameObject("car").AddComponent<Rigidbody>();
		ProRacingAI ai = new ProRacingAI();
		// Null leaves the driver without track text, so it must find a racing line in the scene or
		// have none.
		ai.trackInformation = trackInformation == null ? null : new TextAsset(trackInformation);
		ai.marginOfError = marginOfError;
		ai.traits = new DriverTraits();
		ai.respawn = new RespawnParameters();
		ai.Init(car);
		return ai;
	}

	private void Place(float x, float z, Vector3 velocity, float heading = 0f)
	{
		car.transform.position = new Vector3(x, 0f, z);
		// The heading turns about up, so 0 faces +z and 180 faces -z.
		car.transform.rotation = Quaternion.AngleAxis(heading, Vector3.up);
		car.velocity = velocity;
	}

	[Fact]
	public void InitTakesTheLineFromJsonOrFromTheScene()
	{
		ProRacingAI withoutLine = Driver(null);
		Place(0f, 37.5f, Vector3.zero);
		withoutLine.GetInput(input);
		// With no line anywhere the track percentage stays at 0.
		Assert.Equal(0f, withoutLine.trackPercentage);

		ProRacingAI fromJson = Driver(Oval());
		Place(0f, 37.5f, Vector3.zero);
		fromJson.GetInput(input);
		Assert.InRange(fromJson.trackPercentage, 0.09f, 0.098f);
		// Given JSON, Init puts its own RacingLine on the car's object, with every drawing option
		// off.
		BaseRacingLine own = car.gameObject.GetComponent<RacingLine>();
		Assert.False(own.showRacingLine || own.showNodes || own.showTrack || own.showWalls);

		// Removing the car's own line leaves the "track" object as the only line the next driver
		// can find; matching percentages show both routes give the same line.
		Object.Destroy(own.gameObject);
		BaseRacingLine.FromJson(Oval(), new GameObject("track"));
		ProRacingAI fromScene = Driver(null);
		Place(0f, 37.5f, Vector3.zero);
		fromScene.GetInput(input);
		Assert.Equal(fromJson.trackPercentage, fromScene.trackPercentage);
	}

	[Fact]
	public void DrivesAlongTheLine()
	{
		ProRacingAI ai = Driver(Oval());
		Place(0f, 37.5f, Vector3.zero);
		ai.GetInput(input);
		Assert.Equal(1f, input.throttle);
		Assert.Equal(0f, input.brake);
		Assert.Equal(0f, input.steering, 3);
		Assert.False(ai.isOutOfTrack);
		Assert.InRange(ai.racingLineDistance, 0f, 0.5f);

		// Far above the speed limit of the bend ahead.
		car.velocity = new Vector3(0f, 0f, 80f);
		ai.GetInput(input);
		// Full brake with no throttle, decided in a single call.
		Assert.Equal(0f, input.throttle);
		Assert.Equal(1f, input.brake);

		// The target lies to the right of a car left of the line.
		Place(-1f, 37.5f, Vector3.zero);
		ai.GetInput(input);
		Assert.True(input.steering > 0.1f);
	}

	[Fact]
	public void KeepsWithinTrackLimits()
	{
		ProRacingAI ai = Driver(Oval());
		Place(-5.5f, 37.5f, Vector3.zero);
		ai.GetInput(input);
		float pushed = input.steering;
		Assert.False(ai.isOutOfTrack);

		// Turning the trait off lowers the steering by more than 0.2, so at x = -5.5 the trait was
		// pushing the car right, back toward the line.
		ai.traits.avoidTrackLimits = false;
		ai.GetInput(input);
		Assert.True(pushed > input.steering + 0.2f);

		Place(-7f, 37.5f, Vector3.zero);
		ai.GetInput(input);
		Assert.True(ai.isOutOfTrack);
		// Checked to one decimal: a car at x = -7 is 7 m from the line at x = 0.
		Assert.Equal(7f, ai.racingLineDistance, 1);
	}

	[Fact]
	public void FacingBackwardsTurnsTheMirrorWayOnEachSide()
	{
		// One node per oval node, so the nearest is at z = 50 and the target just behind the car.
		BaseRacingLine line = BaseRacingLine.FromJson(Oval(), new GameObject("track"));
		// The margin is the whole line's length, measured from t 0 to 1, divided by 16.
		ProRacingAI ai = Driver(null, Vector3Spline.instance.GetDistance(line.racingLinePositionControlPoints, true, 0f, 1f) / 16f);

		// Nearest node ahead: drive on, turning round.
		Place(-0.3f, 53f, Vector3.zero, 180f);
		ai.GetInput(input);
		// The tuples are compared exactly, so steering must be a full -1 or 1.
		Assert.Equal((1f, 0f, -1f), (input.throttle, input.brake, input.steering));
		Place(0.3f, 53f, Vector3.zero, 180f);
		ai.GetInput(input);
		Assert.Equal((1f, 0f, 1f), (input.throttle, input.brake, input.steering));

		// Nearest node aside: brake, turning the other way.
		Place(-1f, 50f, Vector3.zero, 180f);
		ai.GetInput(input);
		Assert.Equal((0f, 1f, 1f), (input.throttle, input.brake, input.steering));
		Place(1f, 50f, Vector3.zero, 180f);
		ai.GetInput(input);
		Assert.Equal((0f, 1f, -1f), (input.throttle, input.brake, input.steering));
	}

	[Fact]
	public void SlideCounterSteersAndCountsDriftingTime()
	{
		ProRacingAI ai = Driver(Oval());
		// Velocity of 10 along x and 10 along z on a car facing +z is a 45 degree slide.
		Place(0f, 37.5f, new Vector3(10f, 0f, 10f));
		ai.GetInput(input);
		ai.GetInput(input);
		Assert.True(input.steering > 0.5f);
		Assert.True(input.brake > 0f);
		// Two calls at the default 0.02 s step give 0.04 s of drifting.
		Assert.Equal(0.04f, ai.driftingTime, 4);

		// Velocity straight along the heading ends the slide and resets the count.
		car.velocity = new Vector3(0f, 0f, 14f);
		ai.GetInput(input);
		Assert.Equal(0f, ai.driftingTime);
	}

	[Fact]
	public void RespawnsWhenStuckOrPastTheWall()
	{
		ProRacingAI ai = Driver(Oval());
		ai.respawn.respawnOnStuck = true;
		ai.respawn.timeTillRespawn = 0.15f;
		Place(3f, 37.5f, new Vector3(0f, 0f, 0.5f));
		car.angularVelocity = Vector3.up;
		// At 0.02 s per call, seven calls reach 0.14 s, under the 0.15 s limit, so the car stays
		// put; the eighth reaches 0.16 s and respawns it.
		for (int i = 0; i < 7; i++)
		{
			ai.GetInput(input);
		}
		Near(new Vector3(3f, 0f, 37.5f), car.transform.position);

		ai.GetInput(input);
		// Respawned onto the line at x = 0, 1 m up, facing +z, with both velocities cleared.
		Near(new Vector3(0f, 1f, 37.5f), car.transform.position, 1f);
		Near(Vector3.forward, car.transform.rotation * Vector3.forward);
		Assert.Equal(Vector3.zero, car.velocity);
		Assert.Equal(Vector3.zero, car.angularVelocity);

		ai.respawn.respawnOnStuck = false;
		ai.respawn.respawnOutOfLimits = true;
		// Past the wall at x = -12, one call is enough to respawn.
		Place(-12f, 37.5f, Vector3.zero);
		ai.GetInput(input);
		Assert.True(ai.isOutOfTrack);
		Near(new Vector3(0f, 1f, 37.5f), car.transform.position, 1f);
	}

	[Fact]
	public void DrawsNodeChainTargetAndNearestNode()
	{
		ProRacingAI ai = Driver(Oval());
		Place(2f, 37.5f, Vector3.zero);

		ai.Draw();

		// More than 300 cyan lines come from the node chain; the red line runs from the car to its
		// target, and the blue one ends at the nearest node.
		Assert.True(Gizmos.lines.FindAll(l => l.color.Equals(Color.cyan)).Count > 300);
		(Color color, Vector3 from, Vector3 to) target = Gizmos.lines.Find(l => l.color.Equals(Color.red));
		(Color color, Vector3 from, Vector3 to) nearest = Gizmos.lines.Find(l => l.color.Equals(Color.blue));
		Near(car.transform.position, target.from);
		Assert.True(target.to.z > 40f);
		Near(new Vector3(0f, 0f, 37.5f), nearest.to, 0.6f);
	}
}
