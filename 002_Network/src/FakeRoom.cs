/*
 * Keeps a second copy of a room that has its own camera drawing only one layer. CreateFakeRoom
 * clones the room object and places the clone on the given layer next to the original. It then
 * adds a camera that copies the room's role camera but culls every other layer. ResizeWall places
 * and scales the clone from that camera's pose and the screen size, and skips sizes it has already
 * applied. Dispose removes both the camera and the clone.
 */
using System;
using UnityEngine;
using BraneRex;

public class FakeRoom : MonoBehaviour {
    public int layer { get; private set; }
    public FakeRoleCamera role_camera { get; private set; }
    public Role role { get; private set; }
    public Transform role_pinker { get; private set; }
    public Transform room_pinker { get; private set; }
    private FakeRoleController _fakeRC;
    /// <summary>
    /// Looked up lazily under the shared role_pinker; while none is found, the search runs again on
    /// each read.
    /// </summary>
    public FakeRoleController fakeRC {
        get {
            if(_fakeRC == null) {
                _fakeRC = role_pinker.GetComponentInChildren<FakeRoleController>();
            }
            return _fakeRC;
        }
    }

    public static FakeRoom CreateFakeRoom(Role role, RoomController roomer, int layer, Transform room_pinker) {
        GameObject fake_room = GameObject.Instantiate(room_pinker.gameObject);
        FakeRoom fake = fake_room.AddComponent<FakeRoom>();
        // 初始化layer
        fake_room.transform.SetLayer(layer, false);
        // 设置房间
        fake_room.SetParentForce(room_pinker);
        // SetParent keeps world pose by default, so the clone keeps the placement SetParentForce
        // gave it and ends as a sibling of the original.
        fake_room.transform.SetParent(room_pinker.parent);
        fake.role = role;
        fake.layer = layer;
        fake.role_pinker = roomer.role_pinker;
        fake.room_pinker = fake_room.transform;

        // 设置相机
        GameObject tmpCamera = new GameObject("fake_cam_" + layer);
        tmpCamera.SetParentForce(roomer.role_camera.cam.transform);
        tmpCamera.transform.SetParent(roomer.camera_pinker);

        Camera cam = tmpCamera.AddComponent<Camera>();
        cam.CopyFrom(roomer.role_camera.cam);
        // Only the fake room's layer is drawn; layer 9 gives mask 512. A depth of -100 makes it
        // render before cameras with higher depth.
        cam.cullingMask = 1 << layer;
        cam.depth = -100;
        fake.role_camera = tmpCamera.AddComponent<FakeRoleCamera>();
        fake.role_camera.Init(cam, fake);
        return fake;
    }
    
    private Vector2 lastScreenSize = Vector2.zero;
    public void ResizeWall(Vector2 size) {
        if(role_camera == null || role_camera.cam == null || lastScreenSize == size) { return; }
        // Sizes under 50 pixels on either side are ignored and not cached, so a later valid size
        // still applies.
        if(size.x < 50 || size.y < 50) { return; }

        Camera _cam = role_camera.cam;
        
        float role_camera_distance = 250;//大概距离
        float ratio = 1.395f;

        Vector3 rootPos = _cam.transform.localPosition;
        Vector3 rootRole = _cam.transform.localEulerAngles;

        // This is the slant distance from the camera to the wall plane: local z -100 at a pitch of
        // 20 degrees gives (-100+250)/cos 20° ≈ 159.6.
        float cameraToPlaneDis = Mathf.Abs((rootPos.z + role_camera_distance) / Mathf.Cos(rootRole.x * Mathf.Deg2Rad));

        Vector3[] fovPoints = BraneRex.CameraE.CameraE.GetCameraFovPositionByDistance(_cam.transform, _cam.fieldOfView, size.x/size.y, cameraToPlaneDis);
        Vector3 angle = _cam.transform.forward * (_cam.transform.localPosition - rootPos).magnitude;
        fovPoints[0] -= angle; fovPoints[1] -= angle; fovPoints[2] -= angle; fovPoints[3] -= angle;

        Vector2 planeSize = new Vector2((fovPoints[1] - fovPoints[0]).magnitude, (fovPoints[2] - fovPoints[0]).magnitude);
        
        Vector3 planeCenter = role_pinker.localPosition + (role_pinker.localPosition - rootPos).normalized * role_camera_distance * Mathf.Abs(Mathf.Cos(rootRole.x * Mathf.Deg2Rad)) + transform.parent.position;

        // The wall is at least as wide as the view at that distance; the edge-to-center distance
        // divided by 1.395 can make it larger.
        float finalSize = Mathf.Max(planeSize.x, ((fovPoints[1] + fovPoints[0]) / 2 - planeCenter).magnitude / ratio);
        room_pinker.position = planeCenter;
        room_pinker.localEulerAngles = new Vector3(-rootRole.x, 0, 0);
        // Scale treats the wall as 100 units: a final size of 300 gives scale 3.
        room_pinker.localScale = Vector3.one * finalSize / 100;

        lastScreenSize.Set(size.x, size.y);
    }
    public void AutoResizeWall(bool force = false) {
        Vector2 size = new Vector2(Screen.width, Screen.height);
        AutoResizeWall(force, size);
    }
    public void AutoResizeWall(bool force, Vector2 size) {
        if(force) { lastScreenSize = Vector2.zero; }
        if(size == Vector2.zero) { size = new Vector2(Screen.width, Screen.height); }
        if(lastScreenSize == size) { return; }
        ResizeWall(size);
    }

    public void ShotCamera(string filePath, string fileName, int width, int height, Action<bool, string> callback) {
        if(role_camera == null || role_camera.cam == null) {
            if(callback != null) {
                // With no camera the callback still runs once, with true and a message.
                callback(true, "相机暂时不能截图");
            }
            return;
        }
        role_camera.ShotCamera(filePath, fileName, width, height, callback);
    }
    ///<summary>清除相关装备</summary>
    public void Dispose() {
        if(role_camera != null) {
            // The camera sits under the roomer's camera anchor, not under this object, so
            // destroying this object alone would leave it behind.
            Destroy(role_camera.gameObject);
        }
        Destroy(gameObject);
    }
}
