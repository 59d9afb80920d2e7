// Stands in for the Unity engine's scene, rendering, texture and IMGUI types, holding only what the server calls; they draw nothing.
using System;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Does nothing here; Unity destroys the object.
        /// </summary>
        public static void Destroy(Object obj)
        {
        }

        public static void DestroyImmediate(Object obj)
        {
        }

        /// <summary>
        /// Always null here; Unity returns a loaded object of that type when one exists.
        /// </summary>
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => null;
    }

    public class GameObject : Object
    {
        public T AddComponent<T>() where T : Component, new() => new T { gameObject = this };

        public void SetActive(bool value)
        {
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get; } = new Transform();

        /// <summary>
        /// Always null here, even after AddComponent; Unity returns the attached component.
        /// </summary>
        public T GetComponent<T>() where T : Component => null;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 forward { get; set; }
    }

    public class RectTransform : Transform
    {
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
        }
    }

    public enum LightType
    {
        Directional = 1,
    }

    public class Light : Component
    {
        public LightType type { get; set; }
    }

    public enum RenderingPath
    {
        Forward = 1,
    }

    public class Camera : Component
    {
        /// <summary>
        /// Never null here; Unity gives null when no camera is tagged MainCamera.
        /// </summary>
        public static Camera main { get; } = new Camera();
        public RenderingPath renderingPath { get; set; }
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
        public Material(Material source)
        {
        }

        public void SetColor(string name, Color value)
        {
        }
    }

    public static class Graphics
    {
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count)
        {
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public GraphicsFormat graphicsFormat { get; protected set; }
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height)
        {
        }

        // No pixel store here: the view is empty.
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => default;

        public void SetPixels(Color[] colors)
        {
        }

        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Always false and the texture is unchanged; Unity decodes PNG or JPG data into it.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => false;

        // Refuses rather than hand back an empty image that a caller would write over a file.
        public static NativeArray<byte> EncodeNativeArrayToPNG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height, uint rowBytes) where T : struct
        {
            throw new NotSupportedException("No PNG encoder in the engine stand-in.");
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Zero here; Unity gives the screen's pixel size.
        /// </summary>
        public static int width => 0;
        public static int height => 0;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        /// <summary>
        /// Ignores the source; Unity copies its settings.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin : Object
    {
        public GUIStyle box { get; } = new GUIStyle(null);
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, string text, GUIStyle style)
        {
        }
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void Label(string text)
        {
        }

        /// <summary>
        /// Always false; Unity returns true when the button is clicked.
        /// </summary>
        public static bool Button(string text) => false;

        public static void BeginHorizontal()
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Box(Texture image)
        {
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public class ScrollViewScope : IDisposable
        {
            public ScrollViewScope(Vector2 scrollPosition, params GUILayoutOption[] options)
            {
                this.scrollPosition = scrollPosition;
            }

            public Vector2 scrollPosition { get; set; }

            public void Dispose()
            {
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center = 514,
    }
}
