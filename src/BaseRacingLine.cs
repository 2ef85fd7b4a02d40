/*
 * Stores a track's racing line as editable nodes and sectors, turns them into spline control
 * points, and answers position, rotation, width and speed queries at a parameter t along the line.
 * _ApplyChanges pulls node data through Vector3Spline, FloatSpline and AngularInterpolation, sets
 * each node's rotation and speed limit, then builds border, wall and speed splines from those
 * results. The control-point arrays are cached: getters build them once when null, and Awake, JSON
 * loading and sector optimisation rebuild them. JSON is read and written with LitJson, and each
 * missing field falls back to a default. _OptimizeRacingLine derives sectors by sampling the line
 * for straight and curved stretches.
 */
using System;
using System.Collections.Generic;

using LitJson;

using UnityEngine;

/// <summary>
/// Represents the general racing line on a track.
/// </summary>
public class BaseRacingLine : MonoBehaviour
{
    /// <summary>
    /// Scene-view toggles read by _OnDrawGizmos for the border lines and the wall lines.
    /// </summary>
    public bool showTrack;
    public bool showWalls;

    /// <summary>
    /// Serialized node list; read it through the nodes property, which fills it with default nodes
    /// when it holds fewer than two.
    /// </summary>
    [SerializeField]
    protected List<RacingLineNode> _nodes = null;
    /// <summary>
    /// Serialized sector list; read it through the sectors property, which guarantees at least one
    /// entry.
    /// </summary>
    [SerializeField]
    protected List<TrackSector> _sectors = null;

    /// <summary>
    /// Cached spline control points, null until built. A getter that finds its array null calls
    /// _ApplyChanges, which rebuilds every array at once, so edits to nodes are not seen until
    /// ApplyChanges runs again.
    /// </summary>
    protected Vector3[] _racingLinePositionControlPoints = null;
    protected Vector3[] _leftBorderPositionControlPoints = null;
    protected Vector3[] _rightBorderPositionControlPoints = null;
    protected Vector3[] _leftWallPositionControlPoints = null;
    protected Vector3[] _rightWallPositionControlPoints = null;
    protected float[] _bankingControlPoints = null;
    protected float[] _maxSpeedControlPoints = null;
    protected float[] _leftBorderDistanceControlPoints = null;
    protected float[] _rightBorderDistanceControlPoints = null;
    protected float[] _leftWallDistanceControlPoints = null;
    protected float[] _rightWallDistanceControlPoints = null;

    /// <summary>
    /// Passed to every spline call. It also changes how a node index maps to t in
    /// _GetSectorIndex(int) and CalculateMaxSpeeds, which divide by node count plus one when true
    /// and by node count when false.
    /// </summary>
    public bool closedPath = true;

    public bool showRacingLine = true;
    public bool showNodes = true;
    public bool showLocalAxis = true;

    public Color trackColor = Color.gray;
    public Color wallColor = Color.red;
    public Color nodeColor = Color.white;

    /// <summary>
    /// Never returns null. When there are fewer than two nodes, four nodes forming a diamond in the
    /// XZ plane are appended: (0,0,0), (10,0,10), (0,0,20) and (-10,0,10). Existing nodes are kept,
    /// so a list with one node ends up with five.
    /// </summary>
    public List<RacingLineNode> nodes
    {
        get
        {
            if(_nodes == null)
            {
                _nodes = new List<RacingLineNode>();
            }
            if(_nodes.Count < 2)
            {
                RacingLineNode node0 = new RacingLineNode();
                node0.position = new Vector3(0.0f, 0.0f, 0.0f);
                RacingLineNode node1 = new RacingLineNode();
                node1.position = new Vector3(10.0f, 0.0f, 10.0f);
                RacingLineNode node2 = new RacingLineNode();
                node2.position = new Vector3(0.0f, 0.0f, 20.0f);
                RacingLineNode node3 = new RacingLineNode();
                node3.position = new Vector3(-10.0f, 0.0f, 10.0f);
                _nodes.Add(node0);
                _nodes.Add(node1);
                _nodes.Add(node2);
                _nodes.Add(node3);
            }
            return _nodes;
        }
    }

    /// <summary>
    /// Never returns null or an empty list. A lone default TrackSector ends at 1.0, so it covers
    /// the whole line.
    /// </summary>
    public List<TrackSector> sectors
    {
        get
        {
            if(_sectors == null)
            {
                _sectors = new List<TrackSector>();
            }
            if(_sectors.Count <= 0)
            {
                _sectors.Add(new TrackSector());
            }
            return _sectors;
        }
    }

    /// <summary>
    /// Lazily built, like the getters below. Each one calls _ApplyChanges when its own field is
    /// null.
    /// </summary>
    public Vector3[] racingLinePositionControlPoints
    {
        get
        {
            if(_racingLinePositionControlPoints == null)
            {
                _ApplyChanges();
            }
            return _racingLinePositionControlPoints;
        }
    }

    public Vector3[] leftBorderPositionControlPoints
    {
        get
        {
            if(_leftBorderPositionControlPoints == null)
            {
                _ApplyChanges();
            }
            return _leftBorderPositionControlPoints;
        }
    }

    public Vector3[] rightBorderPositionControlPoints
    {
        get
        {
            if(_rightBorderPositionControlPoints == null)
            {
                _ApplyChanges();
            }
            return _rightBorderPositionControlPoints;
        }
    }

    public Vector3[] leftWallPositionControlPoints
    {
        get
        {
            if(_leftWallPositionControlPoints == null)
            {
                _ApplyChanges();
            }
            return _leftWallPositionControlPoints;
        }
    }

    public Vector3[] rightWallPositionControlPoints
    {
        get
        {
            if(_rightWallPositionControlPoints == null)
            {
                _ApplyChanges();
            }
            return _rightWallPositionControlPoints;
        }
    }

    public float[] bankingControlPoints
    {
        get
        {
            if(_bankingControlPoints == null)
            {
                _ApplyChanges();
            }
            return _bankingControlPoints;
        }
    }

    public float[] maxSpeedControlPoints
    {
        get
        {
            if(_maxSpeedControlPoints == null)
            {
                _ApplyChanges();
            }
            return _maxSpeedControlPoints;
        }
    }

    public float[] leftBorderDistanceControlPoints
    {
        get
        {
            if(_leftBorderDistanceControlPoints == null)
            {
                _ApplyChanges();
            }
            return _leftBorderDistanceControlPoints;
        }
    }

    public float[] rightBorderDistanceControlPoints
    {
        get
        {
            if(_rightBorderDistanceControlPoints == null)
            {
                _ApplyChanges();
            }
            return _rightBorderDistanceControlPoints;
        }
    }

    public float[] leftWallDistanceControlPoints
    {
        get
        {
            if(_leftWallDistanceControlPoints == null)
            {
                _ApplyChanges();
            }
            return _leftWallDistanceControlPoints;
        }
    }

    public float[] rightWallDistanceControlPoints
    {
        get
        {
            if(_rightWallDistanceControlPoints == null)
            {
                _ApplyChanges();
            }
            return _rightWallDistanceControlPoints;
        }
    }

    /// <summary>
    /// These public static and instance members only forward to the protected underscore versions,
    /// which hold the logic.
    /// </summary>
    public static BaseRacingLine FromJson(string text, GameObject go)
    {
        return _FromJson(text, go);
    }

    public static BaseRacingLine FromJson(JsonData data, GameObject go)
    {
        return _FromJson(data, go);
    }

    public static string ToJson(BaseRacingLine r)
    {
        return _ToJson(r);
    }

    public static void OptimizeRacingLine(BaseRacingLine r)
    {
        _OptimizeRacingLine(r);
    }

    /// <summary>
    /// Call this after changing nodes, sectors or closedPath. The cached control points, node
    /// rotations and speed limits are not refreshed otherwise.
    /// </summary>
    public void ApplyChanges()
    {
        _ApplyChanges();
    }

    /// <summary>
    /// Builds a new node at t; the loops in this class treat 0 to 1 as the whole line.
    /// </summary>
    public RacingLineNode GetNode(float t)
    {
        return _GetNode(t);
    }

    public int GetSectorIndex(int nodeIndex)
    {
        return _GetSectorIndex(nodeIndex);
    }

    public int GetSectorIndex(float t)
    {
        return _GetSectorIndex(t);
    }

    /// <summary>
    /// Returns null for null or empty text, the literal text "null", or a missing GameObject.
    /// Otherwise the text is parsed with JsonMapper.ToObject, and parse exceptions are not caught
    /// here.
    /// </summary>
    protected static BaseRacingLine _FromJson(string text, GameObject go)
    {
        if(text == null || text == String.Empty || text == "null" || go == null)
        {
            return null;
        }
        return _FromJson(JsonMapper.ToObject(text), go);
    }

    /// <summary>
    /// Returns null unless a GameObject and a JSON object are both given. Otherwise it reuses or
    /// adds the component, fills it field by field with defaults where reading fails, and rebuilds
    /// the splines before returning.
    /// </summary>
    protected static BaseRacingLine _FromJson(JsonData data, GameObject go)
    {
        BaseRacingLine r = null;
        if(go != null && data != null && data.IsObject)
        {
            float red;
            float green;
            float blue;
            float alpha;

            // The component is looked up and added by this type name, then cast, so the result is
            // whichever component carries that name.
            string racingLineType = "RacingLine";
            r = go.GetComponent(racingLineType) as BaseRacingLine;
            if(r == null)
            {
                r = go.AddComponent(racingLineType) as BaseRacingLine;
            }

            // Each flag is read in its own try block. If the key is missing or the value will not
            // cast to bool, only that flag falls back to true.
            try
            {
                r.closedPath = (bool)data["closed_path"];
            }
            catch(Exception)
            {
                r.closedPath = true;
            }

            try
            {
                r.showRacingLine = (bool)data["show_racing_line"];
            }
            catch(Exception)
            {
                r.showRacingLine = true;
            }

            try
            {
                r.showTrack = (bool)data["show_track"];
            }
            catch(Exception)
            {
                r.showTrack = true;
            }

            try
            {
                r.showWalls = (bool)data["show_walls"];
            }
            catch(Exception)
            {
                r.showWalls = true;
            }

            try
            {
                r.showNodes = (bool)data["show_nodes"];
            }
            catch(Exception)
            {
                r.showNodes = true;
            }

            try
            {
                r.showLocalAxis = (bool)data["show_local_axis"];
            }
            catch(Exception)
            {
                r.showLocalAxis = true;
            }

            // All four channels must parse; if any one fails, the whole colour reverts to its
            // default rather than a partial mix.
            try
            {
                red = float.Parse(data["node_color"]["r"].ToString());
                green = float.Parse(data["node_color"]["g"].ToString());
                blue = float.Parse(data["node_color"]["b"].ToString());
                alpha = float.Parse(data["node_color"]["a"].ToString());

                r.nodeColor = new Color(red, green, blue, alpha);
            }
            catch(Exception)
            {
                r.nodeColor = Color.white;
            }

            try
            {
                red = float.Parse(data["track_color"]["r"].ToString());
                green = float.Parse(data["track_color"]["g"].ToString());
                blue = float.Parse(data["track_color"]["b"].ToString());
                alpha = float.Parse(data["track_color"]["a"].ToString());

                r.trackColor = new Color(red, green, blue, alpha);
            }
            catch(Exception)
            {
                r.trackColor = Color.gray;
            }

            try
            {
                red = float.Parse(data["wall_color"]["r"].ToString());
                green = float.Parse(data["wall_color"]["g"].ToString());
                blue = float.Parse(data["wall_color"]["b"].ToString());
                alpha = float.Parse(data["wall_color"]["a"].ToString());

                r.wallColor = new Color(red, green, blue, alpha);
            }
            catch(Exception)
            {
                r.wallColor = Color.red;
            }

            // The old sectors are discarded. A sector with any missing or unparsable field is
            // skipped whole. If "sectors" is missing, the list stays empty and the sectors getter
            // later adds one default sector.
            r._sectors = new List<TrackSector>();
            try
            {
                for(int i = 0; i < data["sectors"].Count; i++)
                {
                    try
                    {
                        TrackSector s = new TrackSector();
                        s.lookAheadDistance = float.Parse(data["sectors"][i]["look_ahead_distance"].ToString());
                        s.gripModifier = float.Parse(data["sectors"][i]["grip_modifier"].ToString());
                        s.decelerationModifier = float.Parse(data["sectors"][i]["deceleration_modifier"].ToString());
                        s.percentageEndOfSector = float.Parse(data["sectors"][i]["percentage_end_of_sector"].ToString());

                        red = float.Parse(data["sectors"][i]["color"]["r"].ToString());
                        green = float.Parse(data["sectors"][i]["color"]["g"].ToString());
                        blue = float.Parse(data["sectors"][i]["color"]["b"].ToString());
                        alpha = float.Parse(data["sectors"][i]["color"]["a"].ToString());
                        s.color = new Color(red, green, blue, alpha);

                        r._sectors.Add(s);
                    }
                    catch(Exception)
                    {
                        continue;
                    }
                }
            }
            catch(Exception)
            {
            }

            // Each node needs a position and all four distances or it is skipped. Banking is
            // optional and keeps 0. If no node survives, the nodes getter supplies the four
            // default nodes when _ApplyChanges reads them.
            r._nodes = new List<RacingLineNode>();
            try
            {
                for(int i = 0; i < data["nodes"].Count; i++)
                {
                    try
                    {
                        RacingLineNode n = new RacingLineNode();

                        float x = float.Parse(data["nodes"][i]["position"]["x"].ToString());
                        float y = float.Parse(data["nodes"][i]["position"]["y"].ToString());
                        float z = float.Parse(data["nodes"][i]["position"]["z"].ToString());

                        n.position = new Vector3(x, y, z);
                        n.leftBorderDistance = float.Parse(data["nodes"][i]["left_border_distance"].ToString());
                        n.rightBorderDistance = float.Parse(data["nodes"][i]["right_border_distance"].ToString());
                        n.leftWallDistance = float.Parse(data["nodes"][i]["left_wall_distance"].ToString());
                        n.rightWallDistance = float.Parse(data["nodes"][i]["right_wall_distance"].ToString());
                        try
                        {
                            n.banking = float.Parse(data["nodes"][i]["banking"].ToString());
                        }
                        catch(Exception)
                        {
                        }
                        r._nodes.Add(n);
                    }
                    catch(Exception)
                    {
                        continue;
                    }
                }
            }
            catch(Exception)
            {
            }

            // Builds the control points so the returned component can be queried at once.
            r._ApplyChanges();
        }
        return r;
    }

    /// <summary>
    /// Writes the same keys that _FromJson reads. Node rotation and maxSpeed are not written
    /// because _ApplyChanges recomputes them. With a null component, only an empty JsonData is
    /// serialised.
    /// </summary>
    protected static string _ToJson(BaseRacingLine r)
    {
        JsonData data = new JsonData();
        if(r != null)
        {
            data["closed_path"] = r.closedPath;
            data["show_racing_line"] = r.showRacingLine;
            data["show_track"] = r.showTrack;
            data["show_walls"] = r.showWalls;
            data["show_nodes"] = r.showNodes;
            data["show_local_axis"] = r.showLocalAxis;

            data["track_color"] = new JsonData();
            data["track_color"]["r"] = r.trackColor.r;
            data["track_color"]["g"] = r.trackColor.g;
            data["track_color"]["b"] = r.trackColor.b;
            data["track_color"]["a"] = r.trackColor.a;

            data["wall_color"] = new JsonData();
            data["wall_color"]["r"] = r.wallColor.r;
            data["wall_color"]["g"] = r.wallColor.g;
            data["wall_color"]["b"] = r.wallColor.b;
            data["wall_color"]["a"] = r.wallColor.a;

            data["node_color"] = new JsonData();
            data["node_color"]["r"] = r.nodeColor.r;
            data["node_color"]["g"] = r.nodeColor.g;
            data["node_color"]["b"] = r.nodeColor.b;
            data["node_color"]["a"] = r.nodeColor.a;

            data["sectors"] = new JsonData();
            // Goes through the sectors and nodes getters, so an empty list is written out with the
            // defaults those getters insert.
            for(int i = 0; i < r.sectors.Count; i++)
            {
                TrackSector s = r.sectors[i];

                JsonData sector = new JsonData();
                sector["look_ahead_distance"] = s.lookAheadDistance;
                sector["grip_modifier"] = s.gripModifier;
                sector["deceleration_modifier"] = s.decelerationModifier;
                sector["percentage_end_of_sector"] = s.percentageEndOfSector;

                sector["color"] = new JsonData();
                sector["color"]["r"] = s.color.r;
                sector["color"]["g"] = s.color.g;
                sector["color"]["b"] = s.color.b;
                sector["color"]["a"] = s.color.a;


                // Adding to the fresh JsonData makes "sectors" a JSON array; "nodes" below works
                // the same way.
                data["sectors"].Add(sector);
            }

            data["nodes"] = new JsonData();
            for(int i = 0; i < r.nodes.Count; i++)
            {
                RacingLineNode n = r.nodes[i];

                JsonData node = new JsonData();

                node["position"] = new JsonData();
                node["position"]["x"] = n.position.x;
                node["position"]["y"] = n.position.y;
                node["position"]["z"] = n.position.z;

                node["left_border_distance"] = n.leftBorderDistance;
                node["right_border_distance"] = n.rightBorderDistance;
                node["left_wall_distance"] = n.leftWallDistance;
                node["right_wall_distance"] = n.rightWallDistance;
                node["banking"] = n.banking;

                data["nodes"].Add(node);
            }
        }
        return data.ToJson();
    }

    /// <summary>
    /// Replaces all sectors with ones cut where the line switches between straight and curved. It
    /// then sets each sector's look-ahead and grip from its length and tightest curve, and rebuilds
    /// the splines so the speed limits use the new values.
    /// </summary>
    protected static void _OptimizeRacingLine(BaseRacingLine r)
    {
        if(r != null)
        {
            // After Clear, the next read of r.sectors finds the list empty and adds one default
            // sector (end 1.0, cyan), which becomes the first sector split off below.
            r.sectors.Clear();

            TrackSector s;
            // Nullable so the first sample, which has no previous classification, is never treated
            // as "unchanged" and skipped.
            bool? wasStraight = null;
            bool? isStraight = null;
            bool straightSector = true;
            bool firstChange = true;

            RacingLineNode a = r._GetNode(0.0f);
            Vector3Spline vectorSpline = Vector3Spline.instance;
            // The line is sampled about every 10 distance units. For a 500-unit line, stepSize is
            // 10 / 500 = 0.02 in t, giving about 50 samples.
            float sampleDistance = 10.0f;
            float stepSize = sampleDistance / vectorSpline.GetDistance(r.racingLinePositionControlPoints, r.closedPath, 0.0f, 1.0f);

            for(float t = stepSize; t <= 1.0f; t += stepSize)
            {
                wasStraight = isStraight;
                RacingLineNode previousNode = a;
                a = r._GetNode(t);

                float angle = MathHelper.GetAngle(previousNode.rotation * Vector3.forward, a.position - previousNode.position, previousNode.rotation * Vector3.up);
                // A sample counts as straight when the heading change from the previous node stays
                // under sampleDistance / 4 = 2.5, in whatever unit MathHelper.GetAngle returns.
                isStraight = Mathf.Abs(angle) < sampleDistance / 4.0f;

                if(wasStraight.HasValue && isStraight == wasStraight)
                {
                    continue;
                }

                // The first sample always reaches here. It only flips straightSector and opens no
                // sector, because the initial sector already exists.
                if(firstChange)
                {
                    firstChange = false;
                }
                else
                {
                    // The current last sector ends midway between the two samples whose
                    // classification differs. For example, a change found at t = 0.30 with step
                    // 0.02 ends it at 0.29. The new sector keeps the default end of 1.0 until the
                    // next change.
                    r.sectors[r.sectors.Count - 1].percentageEndOfSector = t - stepSize / 2.0f;
                    s = new TrackSector();
                    // New sectors alternate between blue and the default cyan, starting with blue
                    // for the second sector.
                    if(!straightSector)
                    {
                        s.color = Color.blue;
                    }
                    r.sectors.Add(s);
                }
                straightSector = !straightSector;
            }

            // Adds a leading sector that ends halfway to the first sector's end, coloured as the
            // average of the first and last colours. If the first sector ends at 0.3, the new one
            // ends at 0.15. With no changes found, the only sector ends at 1.0 and this one ends
            // at 0.5.
            s = new TrackSector();
            s.percentageEndOfSector = r.sectors[0].percentageEndOfSector / 2.0f;
            s.color = (r.sectors[r.sectors.Count - 1].color + r.sectors[0].color) / 2.0f;
            r.sectors.Insert(0, s);

            s = new TrackSector();
            // Adds a sector before the last one, ending halfway between the second-to-last end and
            // 1.0. For ends [0.15, 0.3, 0.7, 1.0], it inserts 0.85, giving [0.15, 0.3, 0.7, 0.85,
            // 1.0].
            s.percentageEndOfSector = (r.sectors[r.sectors.Count - 2].percentageEndOfSector + 1.0f) / 2.0f;
            s.color = (r.sectors[r.sectors.Count - 1].color + r.sectors[r.sectors.Count - 2].color) / 2.0f;
            r.sectors.Insert(r.sectors.Count - 1, s);

            for(int i = 0; i < r.sectors.Count; i++)
            {
                float startOfSector = 0.0f;
                float endOfSector = r.sectors[i].percentageEndOfSector;

                if(i > 0)
                {
                    startOfSector = r.sectors[i - 1].percentageEndOfSector;
                }

                // Stores look-ahead in t units: the t span covering 20 distance units within this
                // sector. A sector spanning 0.1 of t over 50 units gets 20 × 0.1 / 50 = 0.04.
                r.sectors[i].lookAheadDistance = 20.0f * (endOfSector - startOfSector) / vectorSpline.GetDistance(r.racingLinePositionControlPoints, r.closedPath, startOfSector, endOfSector);
            }

            for(int i = 0; i < r.sectors.Count; i++)
            {
                float startOfSector = 0.0f;
                float endOfSector = r.sectors[i].percentageEndOfSector;
                if(i > 0)
                {
                    startOfSector = r.sectors[i - 1].percentageEndOfSector;
                }

                // The do-while always takes at least one sample and may step past the sector's end
                // before stopping.
                float t = startOfSector;

                float min = float.PositiveInfinity;

                a = r._GetNode(t);
                do
                {
                    t += stepSize;

                    RacingLineNode currentNode = a;
                    RacingLineNode nextNode = r._GetNode(t);

                    float radius = MathHelper.GetCircleRadius(currentNode.position, currentNode.rotation, nextNode.position);
                    if(radius < min)
                    {
                        min = radius;
                    }

                    a = nextNode;
                } while(t < endOfSector);

                float sectorLength = vectorSpline.GetDistance(r.racingLinePositionControlPoints, r.closedPath, startOfSector, endOfSector);

                // Grip scales the tightest radius found by the sector's length. A minimum radius
                // of 40 over a 200-unit sector gives 0.5 × 40 / 200 = 0.1.
                r.sectors[i].gripModifier = 0.5f * min / sectorLength;
                r.sectors[i].decelerationModifier = 0.01f;
            }

            r._ApplyChanges();
        }
    }

    /// <summary>
    /// Rebuilds every control-point array from the current nodes and recomputes node rotations and
    /// speed limits. The order of steps matters, as noted below.
    /// </summary>
    protected void _ApplyChanges()
    {
        Vector3Spline vectorSpline = Vector3Spline.instance;
        FloatSpline floatSpline = FloatSpline.instance;
        AngularInterpolation angularInterpolation = AngularInterpolation.instance;

        List<Vector3> racingLinePositions = new List<Vector3>();
        List<float> leftBorderDistances = new List<float>();
        List<float> rightBorderDistances = new List<float>();
        List<float> leftWallDistances = new List<float>();
        List<float> rightWallDistances = new List<float>();
        List<float> bankings = new List<float>();
        List<float> maxSpeeds = new List<float>();

        // Reads through the nodes getter, so a list with fewer than two nodes first receives the
        // default nodes.
        foreach(RacingLineNode n in nodes)
        {
            racingLinePositions.Add(n.position);
            leftBorderDistances.Add(n.leftBorderDistance);
            rightBorderDistances.Add(n.rightBorderDistance);
            leftWallDistances.Add(n.leftWallDistance);
            rightWallDistances.Add(n.rightWallDistance);
            bankings.Add(n.banking);
        }

        // The position and banking arrays are assigned to the fields before CalculateRotations and
        // CalculateMaxSpeeds read them through their getters. If those fields were still null
        // there, the getters would call _ApplyChanges again.
        _racingLinePositionControlPoints = vectorSpline.GenerateControlPoints(racingLinePositions.ToArray(), closedPath);
        _leftBorderDistanceControlPoints = floatSpline.GenerateControlPoints(leftBorderDistances.ToArray(), closedPath);
        _rightBorderDistanceControlPoints = floatSpline.GenerateControlPoints(rightBorderDistances.ToArray(), closedPath);
        _leftWallDistanceControlPoints = floatSpline.GenerateControlPoints(leftWallDistances.ToArray(), closedPath);
        _rightWallDistanceControlPoints = floatSpline.GenerateControlPoints(rightWallDistances.ToArray(), closedPath);
        _bankingControlPoints = angularInterpolation.GenerateControlPoints(bankings.ToArray(), closedPath);

        CalculateRotations();
        CalculateMaxSpeeds();

        // Border and wall positions come from nodes after their rotations are set, and speed
        // limits after CalculateMaxSpeeds. This is why they are built after the first splines.
        List<Vector3> leftBorderPositions = new List<Vector3>();
        List<Vector3> rightBorderPositions = new List<Vector3>();
        List<Vector3> leftWallPositions = new List<Vector3>();
        List<Vector3> rightWallPositions = new List<Vector3>();
        foreach(RacingLineNode n in nodes)
        {
            leftBorderPositions.Add(n.GetLeftBorderPosition());
            rightBorderPositions.Add(n.GetRightBorderPosition());
            leftWallPositions.Add(n.GetLeftWallPosition());
            rightWallPositions.Add(n.GetRightWallPosition());
            maxSpeeds.Add(n.maxSpeed);
        }

        _leftBorderPositionControlPoints = vectorSpline.GenerateControlPoints(leftBorderPositions.ToArray(), closedPath);
        _rightBorderPositionControlPoints = vectorSpline.GenerateControlPoints(rightBorderPositions.ToArray(), closedPath);
        _leftWallPositionControlPoints = vectorSpline.GenerateControlPoints(leftWallPositions.ToArray(), closedPath);
        _rightWallPositionControlPoints = vectorSpline.GenerateControlPoints(rightWallPositions.ToArray(), closedPath);
        _maxSpeedControlPoints = floatSpline.GenerateControlPoints(maxSpeeds.ToArray(), closedPath);
    }

    /// <summary>
    /// Returns a new node built by interpolating every spline at t; the stored node list is not
    /// changed. Rotation combines the line's direction with the banking spline.
    /// </summary>
    protected RacingLineNode _GetNode(float t)
    {
        RacingLineNode n = new RacingLineNode();
        n.position = _InterpolateRacingLinePosition(t);
        n.rotation = _InterpolateRacingLineRotation(t);
        n.leftBorderDistance = _InterpolateLeftBorderDistance(t);
        n.rightBorderDistance = _InterpolateRightBorderDistance(t);
        n.leftWallDistance = _InterpolateLeftWallDistance(t);
        n.rightWallDistance = _InterpolateRightWallDistance(t);
        n.banking = _InterpolateBanking(t);
        n.maxSpeed = _InterpolateMaxSpeed(t);
        return n;
    }

    /// <summary>
    /// Maps a node index to t by dividing by count + 1 on a closed path and by count on an open
    /// one. With 4 nodes, node 2 gives 2 / 5 = 0.4 when closed and 2 / 4 = 0.5 when open.
    /// </summary>
    protected int _GetSectorIndex(int nodeIndex)
    {
        int n = nodes.Count;
        float t;
        if(closedPath)
        {
            t = ((float)nodeIndex) / (n + 1);
        }
        else
        {
            t = ((float)nodeIndex) / n;
        }

        return _GetSectorIndex(t);
    }

    /// <summary>
    /// Returns the first sector whose end lies strictly beyond t, so the answer is right only if
    /// the sector ends ascend. With ends [0.2, 0.5, 1.0], t = 0.5 returns index 2.
    /// </summary>
    protected int _GetSectorIndex(float t)
    {
        int count = sectors.Count;
        for(int i = 0; i < count; i++)
        {
            if(sectors[i].percentageEndOfSector > t)
            {
                return i;
            }
        }
        // At or past every sector's end, t belongs to the last sector.
        return count - 1;
    }

    protected Vector3 _InterpolateRacingLinePosition(float t)
    {
        return Vector3Spline.instance.Interpolate(racingLinePositionControlPoints, closedPath, t);
    }

    /// <summary>
    /// The orientation comes from the position spline's direction together with the banking control
    /// points.
    /// </summary>
    protected Quaternion _InterpolateRacingLineRotation(float t)
    {
        return Vector3Spline.instance.InterpolateRotation(racingLinePositionControlPoints, bankingControlPoints, closedPath, t);
    }

    protected float _InterpolateBanking(float t)
    {
        return AngularInterpolation.instance.Interpolate(bankingControlPoints, closedPath, t);
    }

    protected Vector3 _InterpolateLeftBorderPosition(float t)
    {
        return Vector3Spline.instance.Interpolate(leftBorderPositionControlPoints, closedPath, t);
    }

    protected Vector3 _InterpolateRightBorderPosition(float t)
    {
        return Vector3Spline.instance.Interpolate(rightBorderPositionControlPoints, closedPath, t);
    }

    protected Vector3 _InterpolateLeftWallPosition(float t)
    {
        return Vector3Spline.instance.Interpolate(leftWallPositionControlPoints, closedPath, t);
    }

    protected Vector3 _InterpolateRightWallPosition(float t)
    {
        return Vector3Spline.instance.Interpolate(rightWallPositionControlPoints, closedPath, t);
    }

    protected float _InterpolateLeftBorderDistance(float t)
    {
        return FloatSpline.instance.Interpolate(leftBorderDistanceControlPoints, closedPath, t);
    }

    protected float _InterpolateRightBorderDistance(float t)
    {
        return FloatSpline.instance.Interpolate(rightBorderDistanceControlPoints, closedPath, t);
    }

    protected float _InterpolateLeftWallDistance(float t)
    {
        return FloatSpline.instance.Interpolate(leftWallDistanceControlPoints, closedPath, t);
    }

    protected float _InterpolateRightWallDistance(float t)
    {
        return FloatSpline.instance.Interpolate(rightWallDistanceControlPoints, closedPath, t);
    }

    protected float _InterpolateMaxSpeed(float t)
    {
        return FloatSpline.instance.Interpolate(maxSpeedControlPoints, closedPath, t);
    }

    /// <summary>
    /// Sets each node's rotation at t = i / n for open and closed paths alike. The border and wall
    /// positions later in _ApplyChanges, and the node axes in the gizmos, depend on these
    /// rotations.
    /// </summary>
    protected virtual void CalculateRotations()
    {
        Vector3Spline vectorSpline = Vector3Spline.instance;

        int n = nodes.Count;
        for(int i = 0; i < n; i++)
        {
            float t = ((float)i) / n;
            nodes[i].rotation = vectorSpline.InterpolateRotation(racingLinePositionControlPoints, bankingControlPoints, closedPath, t);
        }
    }

    /// <summary>
    /// First pass: each node's limit comes from the radius of the circle through its position,
    /// heading and the next sample, plus its sector's grip and the gravity magnitude. Second pass:
    /// limits are relaxed backwards until nothing changes.
    /// </summary>
    protected virtual void CalculateMaxSpeeds()
    {
        Vector3Spline vectorSpline = Vector3Spline.instance;

        int n = nodes.Count;
        for(int i = 0; i < n; i++)
        {
            float t0, t1;
            if(closedPath)
            {
                t0 = ((float)i) / (n + 1);
                t1 = ((float)(i + 1)) / (n + 1);
            }
            else
            {
                t0 = ((float)i) / n;
                t1 = ((float)(i + 1)) / n;
            }

            Vector3 position = vectorSpline.Interpolate(racingLinePositionControlPoints, closedPath, t0);
            Quaternion rotation = vectorSpline.InterpolateRotation(racingLinePositionControlPoints, bankingControlPoints, closedPath, t0);
            Vector3 nextPosition = vectorSpline.Interpolate(racingLinePositionControlPoints, closedPath, t1);

            int sectorIndex = _GetSectorIndex(i);
            nodes[i].maxSpeed = MathHelper.GetMaxSpeed(MathHelper.GetCircleRadius(position, rotation, nextPosition), sectors[sectorIndex].gripModifier, Physics.gravity.magnitude);
        }

        bool changed = true;
        while(changed)
        {
            changed = false;
            // The sweep runs backwards, so one slow node lowers the limits of the nodes before it
            // within a single sweep. Repeated sweeps carry the effect across the wrap from node 0
            // to the last node.
            for(int i = n - 1; i >= 0; i--)
            {
                float t0, t1;
                if(closedPath)
                {
                    t0 = ((float)i) / (n + 1);
                    t1 = ((float)(i + 1)) / (n + 1);
                }
                else
                {
                    t0 = ((float)i) / n;
                    t1 = ((float)(i + 1)) / n;
                }

                Vector3 position = vectorSpline.Interpolate(racingLinePositionControlPoints, closedPath, t0);
                Quaternion rotation = vectorSpline.InterpolateRotation(racingLinePositionControlPoints, bankingControlPoints, closedPath, t0);
                Vector3 nextPosition = vectorSpline.Interpolate(racingLinePositionControlPoints, closedPath, t1);

                int sectorIndex = _GetSectorIndex(i);
                float arcDistance = MathHelper.GetArcDistance(position, rotation, nextPosition);
                float maxSpeed = nodes[i].maxSpeed;
                int j = i + 1;
                // The empty loop body wraps the next index, turning i + 1 = n into 0. The last
                // node is compared with node 0 whether or not the path is closed.
                for(; j >= n; j -= n) ;
                // A node may be at most its successor's limit plus arcDistance ×
                // decelerationModifier, and never below 10. If the next node allows 30 over an arc
                // of 50 with a modifier of 0.1, the cap is 35, so a limit of 60 drops to 35. A cap
                // of 8 is raised to 10.
                nodes[i].maxSpeed = Mathf.Max(10.0f, Mathf.Min(maxSpeed, nodes[j].maxSpeed + arcDistance * sectors[sectorIndex].decelerationModifier));

                // Mathf.Approximately ignores float noise, so the outer loop stops once a sweep
                // leaves every limit effectively unchanged.
                changed = (changed || !Mathf.Approximately(maxSpeed, nodes[i].maxSpeed));
            }
        }
    }

    /// <summary>
    /// Rebuilds the control points when the component wakes, so queries start from the serialized
    /// node data rather than from empty caches.
    /// </summary>
    protected void Awake()
    {
        _Awake();
    }

    protected void _Awake()
    {
        _ApplyChanges();
    }

    protected void OnDrawGizmos()
    {
        _OnDrawGizmos();
    }

    /// <summary>
    /// Draws the line in each sector's colour, the track borders and the walls as short segments,
    /// ten to a node, and each node with its local axes.
    /// </summary>
    protected void _OnDrawGizmos()
    {
        // Nothing is cached here: every segment re-evaluates the splines at t and t + step, so the
        // last segment samples slightly past 1. With 4 nodes the step is 0.025. The sector colour
        // is taken at each segment's start.
        float step = 0.1f / nodes.Count;
        for(float t = 0.0f; t < 1.0f; t += step)
        {
            if(showRacingLine)
            {
                Gizmos.color = sectors[_GetSectorIndex(t)].color;
                Gizmos.DrawLine(_InterpolateRacingLinePosition(t), _InterpolateRacingLinePosition(t + step));
            }
            if(showTrack)
            {
                Gizmos.color = trackColor;
                Gizmos.DrawLine(_InterpolateLeftBorderPosition(t), _InterpolateLeftBorderPosition(t + step));
                Gizmos.DrawLine(_InterpolateRightBorderPosition(t), _InterpolateRightBorderPosition(t + step));
            }
            if(showWalls)
            {
                Gizmos.color = wallColor;
                Gizmos.DrawLine(_InterpolateLeftWallPosition(t), _InterpolateLeftWallPosition(t + step));
                Gizmos.DrawLine(_InterpolateRightWallPosition(t), _InterpolateRightWallPosition(t + step));
            }
        }

        // The axes belong to the node markers, so a line whose nodes are hidden draws none.
        if(showNodes)
        {
            foreach(RacingLineNode n in nodes)
            {
                Gizmos.color = nodeColor;
                Gizmos.DrawSphere(n.position, 0.5f);
                if(showLocalAxis)
                {
                    Gizmos.color = Color.blue;
                    Gizmos.DrawLine(n.position, n.position + n.rotation * Vector3.forward);
                    Gizmos.color = Color.green;
                    Gizmos.DrawLine(n.position, n.position + n.rotation * Vector3.up);
                    Gizmos.color = Color.red;
                    Gizmos.DrawLine(n.position, n.position + n.rotation * Vector3.right);
                }
            }
        }
    }
}

/// <summary>
/// Serializable per-node data. The border and wall distances are sideways offsets from position
/// along the node's own left and right axes. Rotation and maxSpeed are filled in by _ApplyChanges
/// rather than loaded from JSON.
/// </summary>
[Serializable]
public class RacingLineNode
{
    public Vector3 position = Vector3.zero;
    public float leftBorderDistance = 10.0f;
    public float rightBorderDistance = 10.0f;
    public float leftWallDistance = 15.0f;
    public float rightWallDistance = 15.0f;
    public float banking = 0.0f;

    public float maxSpeed = 120.0f;

    public Quaternion rotation = Quaternion.identity;

    /// <summary>
    /// These offsets use the node's rotation, so they are meaningful only after CalculateRotations
    /// has run. This is why _ApplyChanges builds the border and wall splines last.
    /// </summary>
    public Vector3 GetLeftBorderPosition()
    {
        return position + rotation * Vector3.left * leftBorderDistance;
    }

    public Vector3 GetRightBorderPosition()
    {
        return position + rotation * Vector3.right * rightBorderDistance;
    }

    public Vector3 GetLeftWallPosition()
    {
        return position + rotation * Vector3.left * leftWallDistance;
    }

    public Vector3 GetRightWallPosition()
    {
        return position + rotation * Vector3.right * rightWallDistance;
    }
}

/// <summary>
/// percentageEndOfSector is the t at which a sector ends; the lookup expects ends in ascending
/// order, with the last usually at 1.0. lookAheadDistance is in t units when set by the optimiser.
/// gripModifier feeds the curve-speed limit. decelerationModifier scales how much a node's limit
/// may exceed its successor's per unit of arc.
/// </summary>
[Serializable]
public class TrackSector
{
    public float lookAheadDistance = 0.01f;
    public float gripModifier = 0.5f;
    public float decelerationModifier = 0.1f;
    public float percentageEndOfSector = 1.0f;
    public Color color = Color.cyan;
}
