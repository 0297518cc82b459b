/*
 * Keeps a BoxCollider2D fitted to this object's RectTransform rectangle every frame. Start fills
 * any empty reference from the same object and adds a collider only when a RectTransform exists.
 */
using UnityEngine;

public class UGUIAutoBoxCollider2D : MonoBehaviour 
{
    public BoxCollider2D boxCollider2D;
    public RectTransform rect;

	// Use this for initialization
	void Start () 
    {
        if (boxCollider2D == null)
        {
            boxCollider2D = GetComponent<BoxCollider2D>();
        }

        if (rect == null)
        {
            rect = GetComponent<RectTransform>();
        }

        if (rect != null && boxCollider2D == null)
        {
            boxCollider2D = this.gameObject.AddComponent<BoxCollider2D>();
        }
	}

    void Update()
    {
        if (boxCollider2D == null || rect == null)
            return;

        // Example: a 200×100 rect with pivot (0,0) gives offset (100,50) and size (200,100); with
        // a centred pivot the offset is (0,0).
        boxCollider2D.offset = rect.rect.center;
        boxCollider2D.size = new Vector2(rect.rect.width, rect.rect.height);
    }
}
