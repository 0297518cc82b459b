/*
 * Lets a finger drag turn this object about its up axis and turns taps on the role into a click on
 * the role generator's current presenter. The handlers subscribe to EasyTouch's static events in
 * OnEnable and unsubscribe in OnDisable and OnDestroy. They depend on the RolePresenter bound by
 * InitData for the camera, room and path finder. A drag records its finger and world position on
 * start, rotates by the x change on each move, and triggers one path-graph rescan when it ends.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;
using HedgehogTeam.EasyTouch;

public class RoleInputHandle : MonoBehaviour
{
    #region 成员变量
    /// <summary>
    /// Multiplier on the horizontal world-space drag delta. For example, a 0.5 unit move in x gives
    /// 4.5.
    /// </summary>
    private float rotateRate = 9f;


    private RolePresenter rolePresenter;
    private Vector3 startDragPosition;
    private Vector3 lastDragPosition;
    private int fingerIndex = 0;
    public bool activeRotate;
    public bool activeClick;
    #endregion

    #region 函数
    /// <summary>
    /// Only the first call binds; later calls return early and leave the rotate and click flags
    /// unchanged too.
    /// </summary>
    public void InitData(RolePresenter rolePresenter, bool activeRotate, bool activeClick)
    {
        if (this.rolePresenter != null)
            return;

        this.rolePresenter = rolePresenter;

        this.activeRotate = activeRotate;
        this.activeClick = activeClick;
    }

    /// <summary>
    /// Leaves lastDragPosition as it is. On_DragStart overwrites it before any drag uses it.
    /// </summary>
    public void Reset()
    {
        this.transform.localEulerAngles = Vector3.zero;
        startDragPosition = Vector3.zero;
        fingerIndex = 0;
    }


    /// <summary>
    /// 设置rotate和click行为是否可用
    /// </summary>
    public void Active(bool active)
    {
        activeRotate = active;
        activeClick = active;
    }
    /// <summary>
    /// 设置rotate和click行为是否可用
    /// </summary>
    public void Active(bool activeRotate, bool activeClick)
    {
        this.activeRotate = activeRotate;
        this.activeClick = activeClick;
    }
    #endregion

    #region unity
    void OnEnable()
    {
        SubscribeEvent();
    }

    void OnDisable()
    {
        UnsubscribeEvent();
    }

    /// <summary>
    /// Unsubscribing again after OnDisable is harmless, because removing an absent handler from a
    /// C# event does nothing.
    /// </summary>
    void OnDestroy()
    {
        UnsubscribeEvent();
    }
    #endregion

    #region easytouch event
    private void On_DragStart(Gesture gesture)
    {
        if (CanDrag(gesture) == false)
            return;

        fingerIndex = gesture.fingerIndex;
        // Projects the touch into world space at the depth of the picked object, using the role's
        // camera.
        startDragPosition = gesture.GetTouchToWorldPoint(gesture.pickedObject.transform.position, rolePresenter.roleCamera.cam);
        lastDragPosition = startDragPosition;
    }

    private void On_Drag(Gesture gesture)
    {
        if (CanDrag(gesture) == false)
            return;
        // Ignores moves from any finger other than the one that started the drag.
        if (fingerIndex != gesture.fingerIndex)
            return;

        Vector3 position = gesture.GetTouchToWorldPoint(gesture.pickedObject.transform.position,rolePresenter.roleCamera.cam);
        Vector3 deltaPosition = position - lastDragPosition;
        lastDragPosition = position;

        // Only deltaPosition.x affects rotation; vertical movement is dropped.
        RotateSelf(deltaPosition);
    }

    private void On_DragEnd(Gesture gesture)
    {
        if (CanDrag(gesture) == false)
            return;

        startDragPosition = Vector3.zero;
        fingerIndex = 0;

        // Rescanning once at drag end, rather than on every move, updates the path graph for the
        // new orientation.
        ReCalcPathGraph();
    }

    /// <summary>
    /// The picked object can be anything that is not on layer 14; it does not have to be this role.
    /// </summary>
    private bool CanDrag(Gesture gesture)
    {
        if (activeRotate == false)
            return false;

        if (gesture.pickedObject == null)
            return false;
        if (gesture.pickedObject.layer == 14)
            return false;

        return true;
    }

    private void RotateSelf(Vector3 deltaPosition)
    {
        // Passes the scaled transform.up as Euler angles applied in local space.
        transform.Rotate(transform.up * rotateRate * deltaPosition.x, Space.Self);
    }

    private void ReCalcPathGraph()
    {
        rolePresenter.pathFinder.ReScan();
    }
    #endregion

    #region event handle
    private void On_SimpleTap(Gesture gesture)
    {
        if (!activeClick)
            return;

        if (rolePresenter == null)
            return;

        // The room's input handler may redirect the tap target, and the tap only counts if the
        // result is this presenter's own GameObject.
        GameObject go = rolePresenter.roomer.roomInputHandle.CorrectGestureTarget(gesture);

        if (go == null) return;

        if (go != rolePresenter.gameObject)
            return;

        SimpleTapOnRole(gesture);
    }

    /// <summary>
    /// 点击到角色上
    /// </summary>
    private void SimpleTapOnRole(Gesture gesture)
    {
        // Clicks whichever presenter the room's role generator currently holds, which may differ
        // from rolePresenter.
        if (rolePresenter.roomer.roleGenerator.currentRolePresenter != null)
        {
            rolePresenter.roomer.roleGenerator.currentRolePresenter.OnClick();
        }
    }
    #endregion

    private void SubscribeEvent()
    {
        EasyTouch.On_SimpleTap += On_SimpleTap;
        EasyTouch.On_Drag += On_Drag;
        EasyTouch.On_DragStart += On_DragStart;
        EasyTouch.On_DragEnd += On_DragEnd;
    }

    private void UnsubscribeEvent()
    {
        EasyTouch.On_SimpleTap -= On_SimpleTap;
        EasyTouch.On_Drag -= On_Drag;
        EasyTouch.On_DragStart -= On_DragStart;
        EasyTouch.On_DragEnd -= On_DragEnd;
    }
}
