// Stand-in for the game engine's clock, physics settings, gizmos, assets and attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// The host sets both at each fixed step.
	/// </summary>
	public static class Time
	{
		public static float fixedTime;
		public static float fixedDeltaTime = 0.02f;
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
	}

	/// <summary>
	/// Nothing renders here, so what is drawn is kept in these lists for the host to read.
	/// </summary>
	public static class Gizmos
	{
		public static Color color = Color.white;
		public static readonly List<(Color color, Vector3 from, Vector3 to)> lines = new List<(Color, Vector3, Vector3)>();
		public static readonly List<(Color color, Vector3 center, float radius)> spheres = new List<(Color, Vector3, float)>();

		public static void DrawLine(Vector3 from, Vector3 to)
		{
			lines.Add((color, from, to));
		}

		public static void DrawSphere(Vector3 center, float radius)
		{
			spheres.Add((color, center, radius));
		}
	}

	public class TextAsset : Object
	{
		public TextAsset(string text)
		{
			this.text = text;
		}

		public string text { get; private set; }
	}

	public enum ThreadPriority { Low, BelowNormal, Normal, High }

	public static class Application
	{
		public static ThreadPriority backgroundLoadingPriority = ThreadPriority.Normal;
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header) { }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class TooltipAttribute : Attribute
	{
		public TooltipAttribute(string tooltip) { }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeFieldAttribute : Attribute
	{ }
}
