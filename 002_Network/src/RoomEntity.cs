/*
 * Base component that holds the room scene's references and shared state, and hands the controller
 * and role to its helper components. InitData passes the controller to the camera, path finder,
 * role generator, input handler, pet controller and shadow drawer. InitRole stores the role and
 * gives it to the camera and the input handler.
 */
using UnityEngine;

public class RoomEntity : MonoBehaviour
{
    /// <summary>
    /// Assigned in InitRole. Texture setters in the controller read its sex and update its room
    /// part types.
    /// </summary>
    public Role role { get; protected set; }    //角色

    //--------------------房间贴图-------------
    public Vector2 lastScreenSize
    {
        get;set;
    } = Vector2.zero;       //显示比例

    [Header("Fake Room")]
    public MeshRenderer wall;
    public MeshRenderer floor;
    public Transform fake_wall;

    [Header("Room")]
    public Transform room_pinker;
    public MeshRenderer ground;
    public Collider ground_col;

    [Header("Role")]
    public Transform role_pinker;
    public Transform role_pinker_invisible;      //虚拟角色容器

    [Header("Camera")]
    public Transform camera_pinker;             //相机容器
    public RoleCamera role_camera;               //相机摄像机

    [Header("Pet")]
    public Transform pet_pinker;                //宠物容器
    public PetController petController;          //宠物控制器

    [Header("Shadow")]
    public ShadowDrawer shadowDrawer;

    [Header("Other Compoment")]
    public RoomInputHandle roomInputHandle;
    public RoleGenerator roleGenerator;
    public RoomPathFinder pathFinder;


    [Header("宠物生成点")]
    public Vector3 petStartPoint;
    private Vector3[] _walkRange;
    /// <summary>
    /// Both the getter and the setter clone the array, so callers cannot change the stored corners
    /// in place. Null passes through as null.
    /// </summary>
    public Vector3[] walkRange
    {
        get
        {
            if (_walkRange == null)
            {
                return null;
            }
            return _walkRange.Clone() as Vector3[];
        }
        set
        {
            if (value != null)
            {
                _walkRange = value.Clone() as Vector3[];
            }
            else
            {
                _walkRange = null;
            }
        }
    }


    private bool _isVisible;
    /// <summary>
    /// Raises onRoomActive only when the value changes, so setting the same value twice notifies
    /// once.
    /// </summary>
    public bool isVisible
    {
        set
        {
            if (_isVisible != value)
            {
                _isVisible = value;
                if (onRoomActive != null)
                {
                    onRoomActive(this._isVisible);
                }
            }
        }
        get
        {
            return this._isVisible;
        }
    }
    /// <summary>
    /// Starts with an empty handler so it is never null when += is applied or it is invoked.
    /// </summary>
    public DelegateE.BoolDelegate onRoomActive = (bool b) => { };
    public DelegateE.Vector3ArrayDelegate onWalkRangeUpdate;

    public virtual void InitData()
    {
        // Assumes this instance is a RoomController, because the as-cast otherwise passes null to
        // every helper.
        RoomController roomController = this as RoomController;
        role_camera.InitData(roomController);
        pathFinder.InitData(roomController);
        roleGenerator.InitData(roomController);
        // Taps start disabled. RoomInputHandle.Active has to turn them on.
        roomInputHandle.InitData(roomController, false);
        petController.InitData(roomController);
        shadowDrawer.InitData(roomController);
    }

    public virtual void InitRole(Role role)
    {
        this.role = role;


        role_camera.InitRole(role);
        roomInputHandle.InitRole(role);
    }
}
