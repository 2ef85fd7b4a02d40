/*
 * Loads racing lines from the 16-node oval JSON and checks their nodes, defaults, save round trip,
 * derived speeds, optimisation and gizmo drawing. Each test attaches a fresh line to a new
 * GameObject. The tests call ApplyChanges or OptimizeRacingLine explicitly after edits, and read
 * drawing back from the static Gizmos lists.
 */
using LitJson;
using UnityEngine;
using Xunit;

public class RacingLineTests : SceneTest
{
	[Fact]
	public void LoadedLinePassesThroughItsNodesFacingAlongIt()
	{
		BaseRacingLine line = BaseRacingLine.FromJson(Oval(), new GameObject("track"));

		Assert.Equal(16, line.nodes.Count);
		for (int i = 0; i < 16; i++)
		{
			// With 16 nodes spread evenly over t from 0 to 1, node i lies at t = i / 16.
			Near(line.nodes[i].position, line.GetNode(i / 16f).position);
		}
		// Node 2 is on the straight up x = 0, so the line faces +z there. Node 10 is on the
		// straight back down and faces −z.
		Near(Vector3.forward, line.GetNode(2 / 16f).rotation * Vector3.forward);
		Near(Vector3.up, line.GetNode(2 / 16f).rotation * Vector3.up);
		Near(-Vector3.forward, line.GetNode(10 / 16f).rotation * Vector3.forward);
	}

	[Fact]
	public void LoadTakesDefaultsAndSkipsBadEntries()
	{
		GameObject go = new GameObject("track");
		// The first sector lacks its modifiers and end percentage and is expected to be dropped.
		// The track colour, which gives only r, is expected to fall back to gray.
		JsonData data = JsonMapper.ToObject(Oval(
			"\"show_nodes\": false, \"node_color\": {\"r\": 0, \"g\": 0, \"b\": 1, \"a\": 1}, \"track_color\": {\"r\": 1}, " +
			"\"sectors\": [{\"look_ahead_distance\": 0.02}, {\"look_ahead_distance\": 0.02, \"grip_modifier\": 0.7, \"deceleration_modifier\": 0.2, \"percentage_end_of_sector\": 1, \"color\": {\"r\": 1, \"g\": 0, \"b\": 0, \"a\": 1}}], "));
		data["nodes"][1]["banking"] = 5.0;
		// This node has only a position and is expected to be skipped, leaving 16.
		data["nodes"].Add(JsonMapper.ToObject("{\"position\": {\"x\": 1, \"y\": 0, \"z\": 1}}"));

		BaseRacingLine line = BaseRacingLine.FromJson(data, go);

		Assert.Same(line, go.GetComponent<RacingLine>());
		Assert.Equal(16, line.nodes.Count);
		Assert.Equal(5f, line.nodes[1].banking);
		Assert.Equal(0f, line.nodes[2].banking);
		Assert.Single(line.sectors);
		Assert.Equal(0.7f, line.sectors[0].gripModifier);
		Assert.False(line.showNodes);
		Assert.True(line.showTrack);
		Assert.True(line.closedPath);
		Assert.Equal(Color.blue, line.nodeColor);
		Assert.Equal(Color.gray, line.trackColor);
		Assert.Equal(Color.red, line.wallColor);

		Assert.Null(BaseRacingLine.FromJson("", go));
		Assert.Null(BaseRacingLine.FromJson("null", go));
	}

	[Fact]
	public void SavedLineLoadsTheSame()
	{
		// Edits made after loading, including an added sector, must survive ToJson followed by
		// FromJson.
		BaseRacingLine line = BaseRacingLine.FromJson(Oval("\"closed_path\": false, \"show_walls\": false, \"wall_color\": {\"r\": 0.25, \"g\": 0.5, \"b\": 0.75, \"a\": 1}, "), new GameObject("track"));
		line.nodes[3].banking = 12.5f;
		line.sectors[0].percentageEndOfSector = 0.4f;
		line.sectors.Add(new TrackSector { color = Color.yellow, lookAheadDistance = 0.03f });

		BaseRacingLine copy = BaseRacingLine.FromJson(BaseRacingLine.ToJson(line), new GameObject("copy"));

		Assert.False(copy.closedPath);
		Assert.False(copy.showWalls);
		Assert.True(copy.showNodes);
		Assert.Equal(line.wallColor, copy.wallColor);
		Assert.Equal(line.trackColor, copy.trackColor);
		Assert.Equal(line.nodeColor, copy.nodeColor);
		Assert.Equal(line.nodes.Count, copy.nodes.Count);
		for (int i = 0; i < line.nodes.Count; i++)
		{
			Assert.Equal(line.nodes[i].position, copy.nodes[i].position);
			Assert.Equal(line.nodes[i].banking, copy.nodes[i].banking);
			Assert.Equal(line.nodes[i].leftWallDistance, copy.nodes[i].leftWallDistance);
		}
		Assert.Equal(2, copy.sectors.Count);
		Assert.Equal(0.4f, copy.sectors[0].percentageEndOfSector);
		Assert.Equal(Color.yellow, copy.sectors[1].color);
		Assert.Equal(0.03f, copy.sectors[1].lookAheadDistance);
	}

	[Fact]
	public void AppliedLineSlowsForBendsAndAnswersForAnyT()
	{
		BaseRacingLine line = BaseRacingLine.FromJson(Oval(), new GameObject("track"));
		// Sector 0 now ends at t = 0.5 and the added sector covers the rest, so t = 0.75 and t = 1
		// both fall in sector 1.
		line.sectors[0].percentageEndOfSector = 0.5f;
		line.sectors.Add(new TrackSector());
		// Banking of 350 and 10 is expected to blend across 360, so the point halfway between them
		// lies near 0 rather than 180.
		line.nodes[14].banking = 350f;
		line.nodes[15].banking = 10f;
		line.ApplyChanges();

		// Node 6 lies on the radius-30 half circle and node 2 on the straight, so the bend must
		// get the lower maximum speed.
		Assert.True(line.nodes[6].maxSpeed < line.nodes[2].maxSpeed);
		Assert.Equal(line.nodes[6].maxSpeed, line.GetNode(6 / 16f).maxSpeed, 3);
		Assert.Equal(line.nodes[2].rotation, line.GetNode(2 / 16f).rotation);
		// On a closed path, t = 1.25 wraps back to 0.25.
		Near(line.GetNode(0.25f).position, line.GetNode(1.25f).position);
		Assert.InRange(line.GetNode(14.5f / 16f).banking, -1f, 1f);
		Assert.Equal(0, line.GetSectorIndex(0.25f));
		Assert.Equal(1, line.GetSectorIndex(0.75f));
		Assert.Equal(1, line.GetSectorIndex(1f));
	}

	[Fact]
	public void OptimisedOvalHasStraightAndCurvedSectors()
	{
		BaseRacingLine line = BaseRacingLine.FromJson(Oval(), new GameObject("track"));

		BaseRacingLine.OptimizeRacingLine(line);

		// The optimiser is expected to split the oval into at least five rising sectors ending at
		// 1, with at least one blue. Each gets a deceleration modifier of 0.01 and a bounded
		// look-ahead and grip.
		Assert.True(line.sectors.Count >= 5);
		Assert.Contains(line.sectors, s => s.color.Equals(Color.blue));
		Assert.Equal(1f, line.sectors[line.sectors.Count - 1].percentageEndOfSector);
		for (int i = 0; i < line.sectors.Count; i++)
		{
			Assert.True(i == 0 || line.sectors[i].percentageEndOfSector > line.sectors[i - 1].percentageEndOfSector);
			Assert.InRange(line.sectors[i].lookAheadDistance, 0.01f, 0.1f);
			Assert.InRange(line.sectors[i].gripModifier, 0.001f, 1000f);
			Assert.Equal(0.01f, line.sectors[i].decelerationModifier);
		}
	}

	[Fact]
	public void DrawingFollowsTheShowFlags()
	{
		// Only the local axis is turned off, and the other show flags keep their loaded defaults.
		BaseRacingLine line = BaseRacingLine.FromJson(Oval("\"show_local_axis\": false, "), new GameObject("track"));

		line.gameObject.SendMessage("OnDrawGizmos");

		Assert.Contains(Gizmos.lines, l => l.color.Equals(line.sectors[0].color));
		Assert.Contains(Gizmos.lines, l => l.color.Equals(line.trackColor));
		Assert.Contains(Gizmos.lines, l => l.color.Equals(line.wallColor));
		Assert.DoesNotContain(Gizmos.lines, l => l.color.Equals(Color.green));
		Assert.Equal(16, Gizmos.spheres.Count);
		Assert.All(Gizmos.spheres, s => Assert.Equal(line.nodeColor, s.color));

		Gizmos.lines.Clear();
		line.showLocalAxis = true;
		line.showRacingLine = line.showTrack = line.showWalls = false;
		line.gameObject.SendMessage("OnDrawGizmos");
		// With only the local axis shown, each of the 16 nodes gets three lines, 48 in all.
		Assert.Equal(3 * 16, Gizmos.lines.Count);

		Gizmos.lines.Clear();
		Gizmos.spheres.Clear();
		// Turning nodes off is expected to suppress the local axis lines as well, leaving nothing
		// drawn.
		line.showNodes = false;
		line.gameObject.SendMessage("OnDrawGizmos");
		Assert.Empty(Gizmos.lines);
		Assert.Empty(Gizmos.spheres);
	}
}
