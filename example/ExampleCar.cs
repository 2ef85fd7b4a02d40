using UnityEngine;

/// <summary>
/// A game's car script: its AI drives, and a simple car model turns throttle, brake and steering
/// into the rigidbody's speed and heading.
/// </summary>
public class ExampleCar : MonoBehaviour, AIControlledVehicle
{
	public ProRacingAI ai;
	public float acceleration = 8f;
	public float braking = 16f;
	public float topSpeed = 60f;
	// Radius of the turn at full lock, in metres.
	public float turningRadius = 8f;

	protected ProRacingAI.InputParameters input = new ProRacingAI.InputParameters();

	public ProRacingAI GetAI()
	{
		return ai;
	}

	protected void Start()
	{
		ai.Init(rigidbody);
	}

	protected void FixedUpdate()
	{
		ai.GetInput(input);

		float dt = Time.fixedDeltaTime;
		float speed = rigidbody.velocity.magnitude;
		speed = Mathf.Clamp(speed + (input.throttle * acceleration - input.brake * braking) * dt, 0f, topSpeed);
		float yaw = Mathf.Clamp(input.steering, -1f, 1f) * speed / turningRadius * dt * Mathf.Rad2Deg;

		transform.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * transform.rotation;
		rigidbody.velocity = transform.rotation * Vector3.forward * speed;
	}

	protected void OnDrawGizmos()
	{
		ai.Draw();
	}
}
