/*
 * Turns EasyTouch single taps into pet walk commands. The handler subscribes to On_SimpleTap while
 * enabled and drops taps unless clicks are active and the tapped object is in targetLayers. It
 * then raycasts from the room camera at a corrected screen position and sends the hit point,
 * converted to pet_pinker local space, to the role's pet controller. InitData and InitRole must
 * run before a tap arrives, because the handlers read roomer and role.
 */
using UnityEngine;
using HedgehogTeam.EasyTouch;



public class RoomInputHandle : MonoBehaviour
{
    public LayerMask targetLayers;      //目标层
    private Role role;
    private float rotateRate = 1.4f;
    private RoomController roomer;
    private Vector3 startDragPosition;
    private Vector3 lastDragPosition;       //拖拽向量
    private int fingerIndex;
    /// <summary>
    /// Set false by RoomEntity.InitData, and toggled through Active.
    /// </summary>
    private bool activeClick;           //激活事件

    public void InitData(RoomController _roomer, bool _activeClick)
    {
        roomer = _roomer;
        activeClick = _activeClick;
    }

    public void InitRole(Role role)
    {
        this.role = role;
    }

    /// <summary>
    /// Clears rotation, drag start and finger index. Other fields, including activeClick, keep
    /// their values.
    /// </summary>
    public void Reset()
    {
        transform.localEulerAngles = Vector3.zero;
        startDragPosition = Vector3.zero;
        fingerIndex = 0;
    }

    public void Active(bool active)
    {
        activeClick = active;
    }

    /// <summary>
    /// Returns the object under the corrected tap position, or null when the ray hits nothing.
    /// </summary>
    public GameObject CorrectGestureTarget(Gesture gesture)
    {
        Ray ray = roomer.role_camera.cam.ScreenPointToRay(
            CorrectGesturePosition(gesture.position)
        );

        RaycastHit raycastHit;
        if (Physics.Raycast(ray, out raycastHit))
        {
            if (raycastHit.transform)
            {
                return raycastHit.transform.gameObject;
            }
        }

        return null;
    }

    void OnEnable()
    {
        SubscribeEvent();
    }

    /// <summary>
    /// Unsubscribes both here and in OnDestroy. Removing a handler that is no longer attached
    /// leaves a C# event unchanged.
    /// </summary>
    void OnDisable()
    {
        UnsubscribeEvent();
    }

    void OnDestroy()
    {
        UnsubscribeEvent();
    }

    void Update()
    {
        // Vector3.zero means no tap has hit anything yet, so there is nothing to draw.
        if (hitPoint == Vector3.zero)
        {
            return;
        }
        Debug.DrawLine(roomer.role_camera.cam.transform.position, hitPoint);
    }

    /// <summary>
    /// 点击事件
    /// </summary>
    /// <param name="gesture"></param>
    private void On_SimpleTap(Gesture gesture)
    {
        // Cheapest checks first: the active flag, then the picked object, then its layer, before
        // any raycast runs.
        if (!activeClick)
        {
            return;
        }
        if (gesture.pickedObject == null)
        {
            return;
        }
        if (!gesture.pickedObject.IsInLayerMask(targetLayers))
        {
            return;
        }
        SimpleTapOnGround(gesture);
    }

    /// <summary>
    /// 单击地面
    /// </summary>
    /// <param name="gesture"></param>
    void SimpleTapOnGround(Gesture gesture)
    {
        RaycastHit hit;
        Ray ray = roomer.role_camera.cam.ScreenPointToRay(
            CorrectGesturePosition(gesture.position)
            );

        if (Physics.Raycast(ray, out hit))
        {
            // Stores the hit for the debug line in Update before the transform check.
            hitPoint = hit.point;
            if (hit.transform)
            {
                // Converts to pet_pinker's local space and uses the role's pet controller, not
                // roomer.petController.
                Vector3 local_pos = roomer.pet_pinker.InverseTransformPoint(hit.point);
                role.petController.StartPetWalk(local_pos);
            }
        }
    }

    Vector3 hitPoint;


    /// <summary>
    /// 修正点击位置，因为有些显示方式下画面显示屏幕的一部分，那么我们在进行射线检测时就需要修正位置
    /// </summary>
    /// <returns></returns>
    Vector2 CorrectGesturePosition (Vector2 gesture_position) {
        // Attach and AttachLiveORRecordRT return the position unchanged.
        RoleCameraMode mode = roomer.role_camera.cameraMode;
        if (mode == RoleCameraMode.Attach)
        {
            return gesture_position;
        }
        else if (mode == RoleCameraMode.AttachLiveORRecordRT)
        {
            return gesture_position;
        }
        else if (mode == RoleCameraMode.AttachScalableRT)
        {
            RenderTexture target = roomer.role_camera.cam.targetTexture;
            if (target == null)
            {
                return gesture_position;
            }
            float texture_height = target.height;
            float screen_height = ApplicationE.screenHeight;
            // Subtracts the height the render texture falls short of the screen. For example, a
            // 1920 screen and a 1080 texture move a tap at y 1500 to 660.
            float down_alpha = (screen_height - texture_height);
            float new_y = gesture_position.y - down_alpha;



            return new Vector2(gesture_position.x, new_y);
        }
        return gesture_position;
    }

    /// <summary>
    /// 订阅事件
    /// </summary>
    void SubscribeEvent()
    {
        // 点击屏幕的时候松开手指时触发的事件
        EasyTouch.On_SimpleTap += On_SimpleTap;
    }

    /// <summary>
    /// 注销事件
    /// </summary>
    void UnsubscribeEvent()
    {
        // 点击屏幕的时候松开手指时触发的事件
        EasyTouch.On_SimpleTap -= On_SimpleTap;
    }


}
