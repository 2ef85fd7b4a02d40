using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// k-d tree over points in space, splitting on x, y and z in turn, for nearest-point lookups.
/// </summary>
public class KDTree
{
	protected Vector3[] points;
	// Point indices stored as a balanced tree: the median of each range is its node.
	protected int[] order;

	public static KDTree MakeFromPoints(params Vector3[] points)
	{
		KDTree tree = new KDTree();
		tree.points = points;
		tree.order = new int[points.Length];
		for (int i = 0; i < points.Length; i++)
		{
			tree.order[i] = i;
		}
		tree.Build(0, points.Length, 0);
		return tree;
	}

	/// <summary>
	/// Index of the nearest point, in the order the points were given; -1 when there are none.
	/// </summary>
	public int FindNearest(Vector3 point)
	{
		int best = -1;
		float bestDistance = float.PositiveInfinity;
		Search(point, 0, order.Length, 0, ref best, ref bestDistance);
		return best;
	}

	protected void Build(int start, int end, int axis)
	{
		if (end - start > 1)
		{
			Array.Sort(order, start, end - start, Comparer(axis));
			int median = (start + end) / 2;
			Build(start, median, (axis + 1) % 3);
			Build(median + 1, end, (axis + 1) % 3);
		}
	}

	protected void Search(Vector3 point, int start, int end, int axis, ref int best, ref float bestDistance)
	{
		if (start >= end)
		{
			return;
		}
		int median = (start + end) / 2;
		int index = order[median];
		float distance = (points[index] - point).sqrMagnitude;
		if (distance < bestDistance)
		{
			best = index;
			bestDistance = distance;
		}

		// The side holding the point first; the other only if the splitting plane is nearer than
		// the best found.
		float offset = Coordinate(point, axis) - Coordinate(points[index], axis);
		int next = (axis + 1) % 3;
		if (offset < 0f)
		{
			Search(point, start, median, next, ref best, ref bestDistance);
			if (offset * offset < bestDistance)
			{
				Search(point, median + 1, end, next, ref best, ref bestDistance);
			}
		}
		else
		{
			Search(point, median + 1, end, next, ref best, ref bestDistance);
			if (offset * offset < bestDistance)
			{
				Search(point, start, median, next, ref best, ref bestDistance);
			}
		}
	}

	protected IComparer<int> Comparer(int axis)
	{
		return Comparer<int>.Create((a, b) => Coordinate(points[a], axis).CompareTo(Coordinate(points[b], axis)));
	}

	protected static float Coordinate(Vector3 v, int axis)
	{
		return axis == 0 ? v.x : (axis == 1 ? v.y : v.z);
	}
}
