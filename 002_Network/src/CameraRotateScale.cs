/*
 * Rotates, and optionally scales, this object's transform from single-finger or mouse drags and
 * two-finger pinches, provided cam is set. A drag is accepted only if, on its first frame, a ray
 * from the UI camera through the pointer hits no collider on layer 5 or 8. isDown and checkResult
 * hold that decision for the rest of the drag. The touch and mouse paths share these flags, and
 * each path clears them when its own input is absent.
 */
using UnityEngine;
using DG.Tweening;

/// <summary>
/// Camera rotate.
/// </summary>
public class CameraRotateScale : MonoBehaviour
{
    public Camera cam;

    [Header("缩放")]
    public bool activeScale = false;
    public float MinScaleRate = 0.3f;
    public float MaxScaleRate = 3f;

    bool isDown; // 判断按下点是否可用
    bool checkResult; // 存储按下点是否可用的检测结果
    Touch touch_one; // 单次触控点

    #region 双指 要处理的参数
    private Touch newTouch1; // 手指1
    private Touch newTouch2; // 手指2
    private Touch oldTouch1;
    private Touch oldTouch2;
    #endregion

    Vector2 touch_deltaPos; // input.touch的位移
    float touch_dalX, touch_dalY;


    //以鼠标模式运行
    Vector2 mouse_pos;
    Vector2 mouse_lastPos;
    Vector2 mouse_deltaPos;
    float mouse_dalX, mouse_dalY;


    #region Rotate

    [Header("旋转")]
    public bool activeRotate = true;
    public bool activeRotateY = true;
    public bool activeRotateX = true;

    public float touch_rotateSpeed = 1;
    public float mouse_rotateSpeed = 1;
    #endregion

    private Camera uicam;

    void Start()
    {
        // Applied once, so a touch_rotateSpeed of 1 becomes 0.4; a value set after Start skips
        // this scaling.
        touch_rotateSpeed *= 0.4f;
    }

    /// <summary>
    /// Unity also calls a public Reset in the editor when the component is reset. Here it clears
    /// rotation and restores unit scale.
    /// </summary>
    public void Reset()
    {
        transform.localEulerAngles = Vector3.zero;
        transform.localScale = Vector3.one;
    }

    void UpdateScale()
    {
        if (Input.touchCount < 2)
            return;

        //双手操作缩放相机
        this.newTouch1 = Input.GetTouch(0);
        this.newTouch2 = Input.GetTouch(1);

        // When the second finger lands, only the baseline positions are stored, so the first
        // distance change is measured from that frame.
        if (this.newTouch2.phase == TouchPhase.Began)
        {
            this.oldTouch2 = this.newTouch2;
            this.oldTouch1 = this.newTouch1;
            return;
        }

        float oldDistance = Vector2.Distance(this.oldTouch1.position, this.oldTouch2.position);
        float newDistance = Vector2.Distance(this.newTouch1.position, this.newTouch2.position);

        //缩放倍数,相距越近缩放越大
        float scaleFactor = (newDistance - oldDistance) / 100;
        Vector3 currentScale = transform.localScale;

        Vector3 newScale = new Vector3(currentScale.x + scaleFactor, currentScale.y + scaleFactor, currentScale.z + scaleFactor);

        // Both bounds are exclusive and checked on the new scale. A step that would cross either
        // bound is dropped entirely, not clamped.
        if (newScale.x > MinScaleRate && newScale.y > MinScaleRate && newScale.z > MinScaleRate
            && newScale.x < MaxScaleRate && newScale.y < MaxScaleRate && newScale.z < MaxScaleRate)
        {
            transform.localScale = newScale;
        }
        // The baselines update even when the scale step was rejected.
        this.oldTouch1 = this.newTouch1;
        this.oldTouch2 = this.newTouch2;
    }

    void Update()
    {
        if (cam == null)
        {
            return;
        }

        if (activeRotate)
        {
            Touch_UpdateRotate();
            Mouse_UpdateRotate();
        }

        if (activeScale)
        {
            UpdateScale();
        }
    }


    void Touch_UpdateRotate()
    {
        // Any other finger count ends the drag, so changing the number of fingers needs a new UI
        // check before rotation resumes.
        if (Input.touchCount != 1)
        {
            isDown = false;
            checkResult = false;
            return;
        }
        if (!isDown) // 按下
        {
            isDown = true;
            // 按下则进行射线检测，判断是否点击到UI
            checkResult = CheckIfCanDo();
        }

        if (!checkResult)
            return;

        touch_one = Input.GetTouch(0);

        //手指位移只能用deltaPosition
        touch_deltaPos = touch_one.deltaPosition * touch_rotateSpeed;

        //点位移 直接旋转容易出现垂直方向左右抖动，风车或画圆的效果抖动非常大，原因未知。因此不用点位移

        if (activeRotateX)
        {
            touch_dalX = touch_deltaPos.x;
            // A horizontal drag turns the object around its own up axis, and a vertical drag turns
            // it around the camera's right axis. activeRotateX gates the horizontal drag and
            // activeRotateY the vertical one.
            transform.Rotate(-transform.up * touch_dalX, Space.Self);
        }
        if (activeRotateY)
        {
            touch_dalY = touch_deltaPos.y;
            transform.Rotate(cam.transform.right * touch_dalY, Space.Self);
        }
    }

    void Mouse_UpdateRotate()
    {
        // Releasing the button clears the previous position, so the next press starts without a
        // jump.
        if (Input.GetMouseButtonUp(0))
        {
            mouse_lastPos = Vector2.zero;
            return;
        }
        if (!Input.GetMouseButton(0))
        {
            isDown = false;
            checkResult = false;
            return;
        }

        if (!isDown) // 按下
        {
            isDown = true;

            // 按下则进行射线检测，判断是否点击到UI
            checkResult = CheckIfCanDo();
        }

        if (!checkResult)
            return;

        mouse_pos = Input.mousePosition;

        // A zero last position marks the first held frame, which only records the pointer. A
        // pointer truly at (0,0) also counts as unset.
        if (mouse_lastPos == Vector2.zero)
        {
            mouse_lastPos = mouse_pos;
            return;
        }

        mouse_deltaPos = (mouse_pos - mouse_lastPos) * mouse_rotateSpeed;

        if (activeRotateX)
        {
            mouse_dalX = mouse_deltaPos.x;
            transform.Rotate(-transform.up * mouse_dalX, Space.Self);
        }
        if (activeRotateY)
        {
            mouse_dalY = mouse_deltaPos.y;
            transform.Rotate(cam.transform.right * mouse_dalY, Space.Self);
        }
        mouse_lastPos = mouse_pos;
    }

    private bool CheckIfCanDo()
    {
        if (uicam == null)
        {
            uicam = UIManager.Ins.mainCanvas.uguiCamera;
        }

        RaycastHit hit;
        // The ray uses Input.mousePosition for touch drags as well. When nothing is hit, the drag
        // is allowed.
        if (Physics.Raycast(uicam.ScreenPointToRay(Input.mousePosition), out hit))
        {
            if (hit.collider != null)
            {
                // Layer 5 is Unity's built-in UI layer.
                if (hit.collider.gameObject.layer == 8 || hit.collider.gameObject.layer == 5)
                {
                    return false;
                }
            }
            
        }
        return true;
    }
}
