/*
 * Stands in for the Unity engine (which can't be had here): what draws and moves things. Renderer,
 * MeshRenderer and LineRenderer keep the values they are given (nothing is drawn on a server),
 * Material and Shader, Sprite, and Rigidbody, whose AddForce changes its velocity.
 */
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LineAlignment { View, TransformZ }
    public enum ForceMode { VelocityChange = 2 }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Bounds localBounds;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1, endWidth = 1;
        public bool useWorldSpace = true;
        public LineAlignment alignment;
        [SerializeField] Vector3[] _positions = { Vector3.zero, new Vector3(0, 0, 1) };
        public int positionCount { get => _positions.Length; set => System.Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material(Shader shader) => name = "";
    }

    public class Sprite : Object { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        // VelocityChange, the one mode used, changes the velocity at once.
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }
}
