using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Xunit;

// The engine's clock and scene are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts each test on an empty scene, a clean gizmo list and the clock at zero.
/// </summary>
public abstract class SceneTest
{
	protected SceneTest()
	{
		foreach (Object transform in Object.FindObjectsOfType(typeof(Transform)))
		{
			Object.Destroy(((Transform)transform).gameObject);
		}
		Gizmos.lines.Clear();
		Gizmos.spheres.Clear();
		Time.fixedTime = 0f;
		Time.fixedDeltaTime = 0.02f;
	}

	/// <summary>
	/// A closed oval of 16 nodes driven clockwise seen from above: a straight up x = 0 (node i at
	/// z = 25 i for i &lt; 4), a right-hand half circle of radius 30 from node 4, a straight down
	/// x = 60 from node 8 and a half circle back from node 12. Borders at 6, walls at 10.
	/// </summary>
	protected static string Oval(string fields = "")
	{
		List<string> nodes = new List<string>();
		for (int i = 0; i < 16; i++)
		{
			float angle = Mathf.Deg2Rad * 45f * (i % 4);
			Vector3 p = i < 4 ? new Vector3(0f, 0f, 25f * i)
				: i < 8 ? new Vector3(30f - 30f * Mathf.Cos(angle), 0f, 100f + 30f * Mathf.Sin(angle))
				: i < 12 ? new Vector3(60f, 0f, 100f - 25f * (i - 8))
				: new Vector3(30f + 30f * Mathf.Cos(angle), 0f, -30f * Mathf.Sin(angle));
			nodes.Add(string.Format(CultureInfo.InvariantCulture,
				"{{\"position\": {{\"x\": {0}, \"y\": 0, \"z\": {1}}}, \"left_border_distance\": 6, \"right_border_distance\": 6, \"left_wall_distance\": 10, \"right_wall_distance\": 10}}",
				p.x, p.z));
		}
		return "{" + fields + "\"nodes\": [" + string.Join(", ", nodes) + "]}";
	}

	protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
	{
		Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + ", got " + actual);
	}
}
