/*
 * Runs a room scene. It puts wall and floor textures in place by ID, scales a fake wall to fill
 * the camera view, and works out a four-corner walk range on the ground. InitData first runs the
 * base setup, then forces an immediate resize and hooks screen-resize events. InitRole makes the
 * fake wall and isVisible follow the role's active state. The texture setters record the ID on the
 * role, load the texture asynchronously and report back through an (ok, error) callback. Resizing
 * goes from AutoResizeWall or AutoResizeWallAsync to OnScreenResize, then ResizeWall, then
 * CalcWalkRange, and lastScreenSize is shared along that path to skip sizes already handled.
 */
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using BraneRex;
using System;

public class RoomController : RoomEntity
{
    public override void InitData()
    {
        base.InitData();

        // 自动重置场景缩放
        AutoResizeWall(true);
        // Subscribes only when HasDelegate reports the handler absent, so a repeated InitData does
        // not add a second subscription.
        if (!MonoListener.onScreenResize.HasDelegate(OnScreenResize))
        {
            MonoListener.onScreenResize += OnScreenResize;
        }

    }

    public override void InitRole(Role role)
    {
        base.InitRole(role);

        // The same guard applies per role, so calling InitRole again with the same role does not
        // stack OnRoleActive handlers.
        if (!role.onActiveChange.HasDelegate(OnRoleActive))
        {
            role.onActiveChange += OnRoleActive;
        }
    }

    /// <summary>
    /// 设置房间部件属性
    /// </summary>
    /// <param name="part">哪个部件</param>
    /// <param name="ID">ID, 等于-1时为默认ID</param>
    /// <param name="callback">回调，返回是否设置成功, 若返回false即ID对应的贴图文件丢失</param>
    public void SetRoomPartType(RoomPart part, int ID, Action<bool, string> callback = null)
    {
        // Maps the RoomPart to its ACCPart and hands off to the overload below, which does all the
        // work.
        ACCPart ac_part = part.ToACCPart();
        SetRoomPartType(ac_part, ID, callback);
    }

    /// <summary>
    /// 设置房间部件属性
    /// </summary>
    /// <param name="part">哪个部件</param>
    /// <param name="ID">ID, 等于-1时为默认ID</param>
    /// <param name="callback">回调，返回是否设置成功, 若返回false即ID对应的贴图文件丢失</param>
    public void SetRoomPartType(ACCPart part, int ID, Action<bool, string> callback = null)
    {
        string error = "";
        // An ID of -1 becomes the role's default for this part and sex before dispatch, so role
        // must already be set by InitRole.
        if (ID == -1)
        {
            ID = RoleConfiger.GetDefaultType(part, role.sex);
        }
        switch (part)
        {
            case ACCPart.Wall:
                SetWallType(ID, callback);
                break;
            case ACCPart.Floor:
                SetFloorType(ID, callback);
                break;
            // Any part other than Wall or Floor fails at once, and the error text goes to the
            // callback.
            default:
                error = "SetRoomPartType: 不支持的类型";
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                break;
        }

    }

    /// <summary>
    /// 一次性设置多个房间配饰的ID
    /// </summary>
    /// <param name="datas"></param>
    /// <param name="callback">回调，返回是否全部设置成功, 若返回false即ID对应的贴图文件丢失</param>
    public void SetRoomPartTypes(System.Collections.Generic.List<OneRoomPartData> datas, Action<bool, string> callback = null)
    {
        StartCoroutine(SetRoomPartTypesAsync(datas, callback));
    }

    IEnumerator SetRoomPartTypesAsync(System.Collections.Generic.List<OneRoomPartData> datas, Action<bool, string> callback = null)
    {
        string error = "";
        // A null list fails at once. An empty list gives length 0, so the wait below ends straight
        // away and the callback reports success with an empty error.
        if (datas == null)
        {
            error = "SetRoomPartTypesAsync: datas 为空";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            yield break;
        }
        
        int count = 0;
        int length = datas.Count;
        for (int i = 0; i < length; ++i)
        {
            OneRoomPartData data = datas[i];
            // Each per-part callback adds to count whether it succeeded or failed, and appends its
            // failure text to error. Completion therefore depends on every part's callback running
            // exactly once.
            SetRoomPartType(data.type, data.ID, (bool suc, string err) => {
                if (!suc)
                {
                    // Messages are joined with no separator, so two failures arrive as one run-on
                    // string.
                    error += err;
                    DebugE.LogError(data.type.convertToString() + " " + data.ID);
                }
                    
                count++;
            });
        }

        // Waits across frames until every part has called back. Texture loads are asynchronous, so
        // the callbacks can land on later frames.
        yield return new WaitUntil(() => {
            return count == length;
        });

        if (!string.IsNullOrEmpty(error))
        {
            DebugE.LogError(error);
        }
        // Reports false when any part failed. The concatenated messages are passed in error.
        callback?.Invoke(string.IsNullOrEmpty(error), error);
    }

    /// <summary>
    /// Type values below -1 are rejected and -1 becomes the role's default wall type. The error
    /// string is captured by the load callback and filled in there when the texture is missing.
    /// </summary>
    public void SetWallType(int type, Action<bool, string> callback = null)
    {
        string error = "";
        if (type < -1)
        {
            error = "SetWallType: type < -1";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Wall, role.sex);
        }
        if (role == null)
        {
            error = "SetWallType: role == null";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        // Records the ID on the role before the texture loads, so this step happens whether or not
        // the load succeeds.
        role.UpdateRoomPartTypeToAllRole(ACCPart.Wall, type);
        RoleConfigLoader.LoadTexture2DFromLocalAB(ACCPart.Wall, type, (Texture2D loadTex) =>
        {
            if (loadTex == null)
            {
                error = "SetWallType: 贴图丢失：" + ACCPart.Wall + " " + type;
                DebugE.LogError(error);
                callback?.Invoke(false, error);
            }
            else
            {
                // Repeat wrap mode lets UV coordinates outside 0–1 tile the texture across the
                // mesh instead of stretching its edge pixels.
                loadTex.wrapMode = TextureWrapMode.Repeat;
                wall.material.SetTexture("_MainTex", loadTex);
                callback?.Invoke(true, null);
            }
        });
    }

    /// <summary>
    /// Mirrors SetWallType step for step but targets the floor part and the floor renderer.
    /// </summary>
    public void SetFloorType(int type, Action<bool, string> callback = null)
    {
        string error = "";
        if (type < -1)
        {
            error = "SetFloorType: type < -1";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Floor, role.sex);
        }
        if (role == null)
        {
            error = "SetFloorType: role == null";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        role.UpdateRoomPartTypeToAllRole(ACCPart.Floor, type);
        RoleConfigLoader.LoadTexture2DFromLocalAB(ACCPart.Floor, type, (Texture2D loadTex) =>
        {
            if (loadTex == null)
            {
                error = "SetFloorType: 贴图丢失：" + ACCPart.Floor + " " + type;
                DebugE.LogError(error);
                callback?.Invoke(false, error);
            }
            else
            {
                loadTex.wrapMode = TextureWrapMode.Repeat;
                floor.material.SetTexture("_MainTex", loadTex);
                callback?.Invoke(true, null);
            }
        });
    }

    public void ResizeWall(Vector2 size, Camera cam)
    {
        // Skips the work when no camera is given or the size matches the last one applied. Force
        // paths clear lastScreenSize to Vector2.zero so this check lets them through.
        if (cam == null || lastScreenSize == size)
        {
            return;
        }
        // Sizes below 50 pixels on either axis are ignored, and lastScreenSize keeps its old
        // value.
        if (size.x < 50 || size.y < 50)
        {
            return;
        }

        float fadist = 250f;
        float wallSize = 1.395f;
        Vector3 old_cam_pos = cam.transform.localPosition;
        Vector3 old_cam_rot = cam.transform.localEulerAngles.AngleFix();

        Vector3 cam_pos = CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Full);
        float cos = Mathf.Cos(Mathf.Abs(old_cam_rot.x) * Mathf.Deg2Rad);
        // Slant distance from the camera to a plane fadist beyond its local z, corrected for
        // pitch. For example, pitch 0 and z = -10 give 240.
        float dis = Mathf.Abs((old_cam_pos.z + fadist) / cos);
        Vector3[] pos = BraneRex.CameraE.CameraE.GetCameraFovPositionByDistance(cam.transform, cam.fieldOfView, size.x / size.y, dis);
        // Five percent of the view rectangle's width and height. The corners below are pushed
        // outward by these, so the rectangle grows by 10% on each axis.
        Vector3 cam_width_vec = (pos[1] - pos[0]) * 0.05f;
        Vector3 cam_height_vec = (pos[2] - pos[0]) * 0.05f;

        // Shifts every corner by the camera's offset from the configured Full stand position, so
        // the rectangle is measured as if the camera stood there.
        Vector3 cam_reset = cam.transform.localPosition - cam_pos;
        pos[0] = pos[0] - cam_reset - cam_width_vec - cam_height_vec;
        pos[1] = pos[1] - cam_reset + cam_width_vec - cam_height_vec;
        pos[2] = pos[2] - cam_reset - cam_width_vec + cam_height_vec;
        pos[3] = pos[3] - cam_reset + cam_width_vec + cam_height_vec;

        Vector2 cam_wh = new Vector2((pos[1] - pos[0]).magnitude, (pos[2] - pos[0]).magnitude);
        Vector3 forwd_pos = role_pinker.localPosition + (role_pinker.localPosition - old_cam_pos).normalized * fadist * Mathf.Abs(cos) + transform.position;
        // Uses the larger of two values: the rectangle's width, or the distance from the midpoint
        // of corners 0 and 1 to forwd_pos divided by wallSize. The wall scale below is this value
        // over 100, so a width of 300 gives a scale of 3.
        float dist2 = Mathf.Max(cam_wh.x, ((pos[1] + pos[0]) / 2 - forwd_pos).magnitude / wallSize);
        fake_wall.position = forwd_pos;
        // Tilts the fake wall by the negated camera pitch.
        fake_wall.localEulerAngles = new Vector3(-old_cam_rot.x, 0, 0);
        fake_wall.localScale = Vector3.one * dist2 / 100;
        // Stored only after a full resize, so the early returns above leave the previous size in
        // place.
        lastScreenSize = new Vector2(size.x, size.y);

        CalcWalkRange(size);
    }

    /// <summary>
    /// 自适应墙面大小
    /// </summary>
    public void AutoResizeWall(bool force = false)
    {
        // The string form stops only an AutoResizeWallAsync coroutine that was started by name.
        StopCoroutine("AutoResizeWallAsync");
        if (force)
        {
            lastScreenSize = Vector2.zero;
        }
        Vector2 size = new Vector2(Screen.width, Screen.height);
        if (lastScreenSize == size)
        {
            return;
        }
        OnScreenResize(size);
    }

    /// <summary>
    /// 异步自适应墙面大小
    /// </summary>
    /// <returns></returns>
    public IEnumerator AutoResizeWallAsync(float seconds = 0f, bool force = false)
    {
        // The screen size is read only after the delay, so it reflects any resize made during the
        // wait.
        yield return new WaitForSeconds(seconds);
        if (force)
        {
            lastScreenSize = Vector2.zero;
        }
        Vector2 size = new Vector2(Screen.width, Screen.height);
        if (lastScreenSize == size)
        {
            yield break;
        }
        OnScreenResize(size);
    }

    private void OnScreenResize(Vector2 size)
    {
        // Returns before the camera exists, leaving lastScreenSize untouched so a later call still
        // resizes.
        if (role_camera == null || role_camera.cam == null)
        {
            return;
        }
        ResizeWall(size, role_camera.cam);
    }

    /// <summary>
    /// Places a temporary object under camera_pinker at the Full stand pose and finds the view
    /// corners at the same slant distance as ResizeWall. Two rays go from the camera through
    /// corners 2 and 3, and two go from corners 0 and 1 toward 2 and 3. Hit points are then
    /// flattened to the ground height.
    /// </summary>
    private void CalcWalkRange(Vector2 size)
    {
        float fadist = 250f;

        Vector3 cam_pos = CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Full);
        Vector3 cam_rot = CameraStandConfig.Ins.GetCameraRotation(RoleCameraLookPosition.Full);

        GameObject cam_pos_tool = new GameObject();
        cam_pos_tool.SetParentForce(camera_pinker);


        cam_pos_tool.transform.localPosition = cam_pos;
        cam_pos_tool.transform.localEulerAngles = cam_rot;
        float cos = Mathf.Cos(Mathf.Abs(cam_rot.x) * Mathf.Deg2Rad);
        float dis = Mathf.Abs((cam_pos.z + fadist) / cos);
        Vector3[] fova = BraneRex.CameraE.CameraE.GetCameraFovPositionByDistance(cam_pos_tool.transform, role_camera.cam.fieldOfView, size.x / size.y, dis);
        Vector3[] range = new Vector3[4];

        RaycastHit hit;
        if (Physics.Raycast(new Ray(cam_pos_tool.transform.position, fova[2] - cam_pos_tool.transform.position), out hit))
        {
            if (hit.collider == null)
            {
                Destroy(cam_pos_tool);
                return;
            }
            range[0] = hit.point;
            // Only the first corner reads the ground height. The others copy range[0].y, which
            // stays 0 if this ray missed.
            range[0].y = ground.transform.position.y;
        }
        // A ray that hits nothing leaves its corner at Vector3.zero, and the range is still
        // published.
        if (Physics.Raycast(new Ray(cam_pos_tool.transform.position, fova[3] - cam_pos_tool.transform.position), out hit))
        {
            if (hit.collider == null)
            {
                Destroy(cam_pos_tool);
                return;
            }
            range[1] = hit.point;
            range[1].y = range[0].y;
        }
        if (Physics.Raycast(new Ray(fova[0], fova[2] - fova[0]), out hit))
        {
            if (hit.collider == null)
            {
                Destroy(cam_pos_tool);
                return;
            }
            range[2] = hit.point;
            range[2].y = range[0].y;
        }
        if (Physics.Raycast(new Ray(fova[1], fova[3] - fova[1]), out hit))
        {
            if (hit.collider == null)
            {
                Destroy(cam_pos_tool);
                return;
            }
            range[3] = hit.point;
            range[3].y = range[0].y;
        }

        // The helper object is destroyed before publishing. The walkRange setter stores a copy of
        // range.
        Destroy(cam_pos_tool);
        walkRange = range;
        if (onWalkRangeUpdate != null)
        {
            onWalkRangeUpdate(walkRange);
        }
    }

    private void OnRoleActive(bool active)
    {
        // The fake wall follows the role's visibility. The isVisible setter raises onRoomActive
        // only when the value actually changes.
        fake_wall.gameObject.SetActive(active);
        isVisible = active;
    }
}


/// <summary>
/// Pairs a room part with its ID for SetRoomPartTypes. An ID of -1 selects the role's default.
/// </summary>
public class OneRoomPartData
{
    public RoomPart type;
    public int ID;
    public OneRoomPartData(RoomPart type, int id)
    {
        this.type = type;
        this.ID = id;
    }
}
