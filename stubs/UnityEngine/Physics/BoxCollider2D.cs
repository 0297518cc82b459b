// Stand-in for UnityEngine.Collider2D and BoxCollider2D (Unity engine): the box a UI object sizes
// to its rect (offset, size); nothing queries 2D physics.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }
}
