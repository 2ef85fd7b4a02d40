// Stand-in for the game engine: a plain scene of game objects and components, so that the
// scripts run without the engine. Nothing here renders or simulates physics; the host (the
// example, the tests) delivers the engine's messages with SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		protected bool destroyed;

		// The live scene, in the order its objects were made.
		internal static readonly List<GameObject> scene = new List<GameObject>();

		public static void Destroy(Object obj)
		{
			if (obj is GameObject go)
			{
				foreach (Component c in go.components)
				{
					c.destroyed = true;
				}
				go.components.Clear();
				scene.Remove(go);
			}
			else if (obj is Component component)
			{
				component.gameObject.components.Remove(component);
			}
			if (obj != null)
			{
				obj.destroyed = true;
			}
		}

		public static Object FindObjectOfType(Type type)
		{
			return FindObjectsOfType(type).FirstOrDefault();
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			return scene.SelectMany(go => go.components).Where(type.IsInstanceOfType).ToArray();
		}

		// As in the engine, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed;
			bool bNull = (object)b == null || b.destroyed;
			return (aNull && bNull) || (object)a == (object)b;
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return ReferenceEquals(this, other);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			scene.Add(this);
			AddComponent(typeof(Transform));
		}

		public Transform transform { get { return GetComponent<Transform>(); } }

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		/// <summary>
		/// Finds the component class by its name, as the engine does.
		/// </summary>
		public Component AddComponent(string className)
		{
			Type type = AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(a => a.GetTypes())
				.FirstOrDefault(t => t.Name == className && typeof(Component).IsAssignableFrom(t));
			return type == null ? null : AddComponent(type);
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public Component GetComponent(string className)
		{
			return components.FirstOrDefault(c => c.GetType().Name == className);
		}

		/// <summary>
		/// Calls the method, public or not, on each component of this object.
		/// </summary>
		public void SendMessage(string methodName, object value = null)
		{
			foreach (Component c in components.ToArray())
			{
				Call(c, methodName, value);
			}
		}

		private Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type);
			c.gameObject = this;
			c.name = name;
			components.Add(c);
			// The engine wakes a new component at once.
			Call(c, "Awake", null);
			return c;
		}

		private static void Call(Component c, string methodName, object value)
		{
			object[] args = value == null ? new object[0] : new object[] { value };
			MethodInfo method = c.GetType()
				.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);
			if (method != null)
			{
				method.Invoke(c, args);
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject.transform; } }

		public Rigidbody rigidbody { get { return gameObject.GetComponent<Rigidbody>(); } }

		public Collider collider { get { return gameObject.GetComponent<Collider>(); } }
	}

	public class MonoBehaviour : Component
	{ }

	public class Transform : Component
	{
		public Vector3 position = Vector3.zero;
		public Quaternion rotation = Quaternion.identity;
		public Transform parent;
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity = Vector3.zero;
		public Vector3 angularVelocity = Vector3.zero;

		public void WakeUp()
		{ }
	}

	public class Collider : Component
	{
		public bool isTrigger;
	}

	public class MeshCollider : Collider
	{
		public bool convex;
	}
}
