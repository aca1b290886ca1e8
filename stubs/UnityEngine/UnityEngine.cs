// Stand-in for the Unity engine, which is not on this machine: only the types and members that the
// mod's parts and the other stand-ins call, each doing the plain work its name says. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component
    {
    }

    public enum PrimitiveType
    {
        Plane
    }

    public class GameObject
    {
        // The scene: every object, in the order made.
        public static readonly List<GameObject> All = new List<GameObject>();

        public string name;
        public readonly List<Component> Components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public static GameObject Find(string name)
        {
            return All.FirstOrDefault(go => go.name == name);
        }

        // A plane is 10 units square, flat in x and z, two triangles, with a plain material.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().mesh = new Mesh
            {
                vertices = new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) },
                triangles = new[] { 0, 2, 1, 1, 2, 3 }
            };
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            return go;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        // Calls the named method, public or not, on each script of this object, including scripts
        // that an earlier one adds meanwhile.
        public void SendMessage(string methodName)
        {
            for (int i = 0; i < Components.Count; i++)
            {
                var method = Components[i].GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (Components[i] is MonoBehaviour && method != null)
                    method.Invoke(Components[i], null);
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.Euler(0, 0, 0);
        public Vector3 localScale = new Vector3(1, 1, 1);

        // The local values stay as they are when the parent changes.
        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent = parent;
        }

        // Walks down the children by a "/"-separated path of names.
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (var name in path.Split('/'))
            {
                found = found.children.FirstOrDefault(child => child.gameObject.name == name);
                if (found == null)
                    return null;
            }
            return found;
        }
    }

    public class Mesh
    {
        public Vector3[] vertices;
        public int[] triangles;
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader
    {
        public string name;

        // Every shader is there.
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material
    {
        public readonly Shader shader;
        public Color color;
        public Texture2D mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Texture2D
    {
        public int width;
        public int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        // Takes the size from a PNG's header; anything else is refused and the texture stays as it was.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.x * f, v.y * f, v.z * f);
        }

        public override string ToString()
        {
            return Format(x, y, z);
        }

        internal static string Format(params float[] values)
        {
            return "(" + string.Join(", ", values.Select(v => v.ToString("F2", CultureInfo.InvariantCulture))) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        // Degrees about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            double h = Math.PI / 360;
            float sx = (float)Math.Sin(x * h), cx = (float)Math.Cos(x * h);
            float sy = (float)Math.Sin(y * h), cy = (float)Math.Cos(y * h);
            float sz = (float)Math.Sin(z * h), cz = (float)Math.Cos(z * h);
            return new Quaternion
            {
                x = cz * cy * sx + cx * sy * sz,
                y = cz * cx * sy - cy * sx * sz,
                z = cy * cx * sz - cz * sx * sy,
                w = cx * cy * cz + sx * sy * sz
            };
        }

        public override string ToString()
        {
            return Vector3.Format(x, y, z, w);
        }
    }

    public struct Matrix4x4
    {
        // Row by row.
        private readonly float[] m;

        internal Matrix4x4(float[] m)
        {
            this.m = m;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new float[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++)
                    m[i] += a.m[i / 4 * 4 + k] * b.m[k * 4 + i % 4];
            return new Matrix4x4(m);
        }

        public static Matrix4x4 Scale(Vector3 v)
        {
            return new Matrix4x4(new[] { v.x, 0, 0, 0, 0, v.y, 0, 0, 0, 0, v.z, 0, 0, 0, 0, 1f });
        }

        public override string ToString()
        {
            float[] m = this.m;
            return string.Join("\n", Enumerable.Range(0, 4).Select(row =>
                string.Join("\t", m.Skip(row * 4).Take(4).Select(v => v.ToString("F5", CultureInfo.InvariantCulture)))));
        }
    }

    public class Camera : Component
    {
        public Matrix4x4 projectionMatrix = Perspective();

        // The first camera in the scene.
        public static Camera main
        {
            get { return GameObject.All.Select(go => go.GetComponent<Camera>()).FirstOrDefault(camera => camera != null); }
        }

        public void ResetProjectionMatrix()
        {
            projectionMatrix = Perspective();
        }

        // The view here always follows the transform; nothing can set it apart, so nothing is reset.
        public void ResetWorldToCameraMatrix()
        {
        }

        // 60 degrees of field of view on a 16:9 screen, clip planes at 0.3 and 1000.
        private static Matrix4x4 Perspective()
        {
            float f = 1 / (float)Math.Tan(Math.PI / 6), near = 0.3f, far = 1000f;
            return new Matrix4x4(new[] { f * 9 / 16, 0, 0, 0, 0, f, 0, 0, 0, 0, (near + far) / (near - far), 2 * near * far / (near - far), 0, 0, -1, 0 });
        }
    }

    public static class GL
    {
        public static bool invertCulling;
    }

    public static class Input
    {
        // The value of each axis by name, which the game stand-in sets.
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        public static float GetAxis(string axisName)
        {
            float value;
            Axes.TryGetValue(axisName, out value);
            return value;
        }
    }
}
