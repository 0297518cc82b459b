/*
 * Keeps a projector-based dynamic shadow in step with the room. InitData binds the drawer to a
 * RoomController once and fills any unset component references from the same GameObject. It also
 * subscribes to onRoomActive, which switches the projector, draw target and shadow renderer with
 * room visibility.
 */
using UnityEngine;
using DynamicShadowProjector;

public class ShadowDrawer : MonoBehaviour
{
    public Projector projector;
    public DrawTargetObject drawTargetObject;
    public ShadowTextureRenderer shadowTextureRenderer;
    public Camera shadowCamera;
    private Transform drawTargetTrans;
    RoomController roomer;
    public void InitData(RoomController _roomer)
    {
        // Later calls are ignored once a controller is bound, so references and the subscription
        // are set up only once.
        if (roomer != null)
        {
            return;
        }
        roomer = _roomer;

        if (projector == null)
        {
            projector = GetComponent<Projector>();
        }
        if (drawTargetObject == null)
        {
            drawTargetObject = GetComponent<DrawTargetObject>();
        }
        if (shadowTextureRenderer == null)
        {
            shadowTextureRenderer = GetComponent<ShadowTextureRenderer>();
        }
        if (shadowCamera == null)
        {
            shadowCamera = GetComponent<Camera>();
        }

        if (!roomer.onRoomActive.HasDelegate(OnRoomActive))
        {
            roomer.onRoomActive += OnRoomActive;
        }
    }

    public void UpdateDrawer()
    {
        // Assigns null before room_pinker so the target passes through a different value even when
        // it already pointed at room_pinker.
        drawTargetObject.target = null;
        drawTargetObject.target = roomer.room_pinker.transform;
    }   

    private void OnRoomActive(bool active)
    {
        // shadowCamera is left as it is; only these three components follow room visibility.
        projector.enabled = active;
        drawTargetObject.enabled = active;
        shadowTextureRenderer.enabled = active;
    }
}
