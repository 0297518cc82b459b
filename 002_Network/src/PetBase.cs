/*
 * Drives a pet inside a room: path-following walks, walk and idle animation blending, custom
 * actions loaded from asset bundles, taps and an idle-boredom timer. Init wires the pet to its
 * PetController, configures the PathFinderAI and subscribes OnWalk and OnWalkDone to its movement
 * events. A Stopwatch measures how long the pet has been left alone. Once it passes boringTime,
 * Update calls OnBoring, which starts either a random walk or a random custom action, and both
 * pause the timer. Actions set animState to CustomAnim and schedule coroutines that return the
 * state to Idle and restart the timer after the clip's length.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using UnityEngine;

public class PetBase : MonoBehaviour
{
    #region Init
    public PetType petType { get; private set; }
    public int petID { get; private set; }
    /// <summary>
    /// Idle, Walk or CustomAnim. While it is CustomAnim, StartWalkToPos ignores new targets and
    /// ApplyCustomAnim skips loading.
    /// </summary>
    public PetAnimState animState { get; protected set; }
    /// <summary>
    /// 随机动作的间隔时间（秒）
    /// </summary>
    [Header("随机动作的间隔时间（秒）")]
    public float boringTime = 10;
    /// <summary>
    /// 播放速度与行走速度的比值
    /// </summary>
    [Header("播放速度与行走速度的比值")]
    public float walkAnimPlayRate = 0.75f;
    /// <summary>
    /// 最大行走速度
    /// </summary>
    [Header("最大行走速度")]
    public float maxSpeed = 20;
    /// <summary>
    /// 接近目的地时的减速速率
    /// </summary>
    [Header("接近目的地时的减速速率")]
    public float slowSpeed = 1f;
    /// <summary>
    /// 开始减速的距离（一个walk的距离）
    /// </summary>
    [Header("开始减速的距离（一个walk的距离）")]
    public float slowdownDistance = 2;

    public Animator animator;
    public PathFinderAI ai;
    public PetInputHandle inputHandle;
    public CustomSkinnedMeshRenderer customSkinnedMesh;
    public CustomAnimator customAnimator;

    protected PetController petController;
    protected RoomPathFinder pathFinder;
    protected CharacterController characterController;
    /// <summary>
    /// Boredom timer read by Update; it is paused during walks and actions and restarted when they
    /// finish.
    /// </summary>
    private Stopwatch stopwatch = new Stopwatch();//计时器
    private bool inStopwatching = false;
    /// <summary>
    /// The loaded action component, kept so its sounds and assets are released when the pet leaves
    /// the custom action or starts another one.
    /// </summary>
    private OnePetAnimPart lastCustomAnimPart;
    private int[] customAnimIDs = new int[1];
    /// <summary>
    /// Handles of pending delayed resets, kept so a newer schedule can stop an older one before it
    /// fires.
    /// </summary>
    private Coroutine restartAnimStateCoroutine;
    private Coroutine restartStopwatchCoroutine;

    /// <summary>
    /// The AI's end distance is half the controller radius, so a walk counts as finished within
    /// that margin. The HasDelegate guards keep repeated Init calls from adding the walk handlers
    /// twice. The animator field is replaced by the one customAnimator builds, and the boredom
    /// countdown starts from zero.
    /// </summary>
    public virtual void Init(PetController petController, PetType type, int petID)
    {
        this.petController = petController;
        petType = type;
        this.petID = petID;

        animState = PetAnimState.Idle;
        pathFinder = petController.pathFinder;
        characterController = GetComponent<CharacterController>();
        ai.pickNextWaypointDist = 50;
        ai.maxSpeed = maxSpeed;
        ai.slowdownDistance = slowdownDistance;
        ai.endReachedDistance = characterController.radius / 2;

        inputHandle.Init(this, petController);

        customSkinnedMesh.BuildSMR(transform.FindCompmentByNameInChildren<Transform>(customSkinnedMesh.boneRootName, true));
        animator = customAnimator.BuildAnimator();

        if (!DelegateE.HasDelegate(ai.onMovementUpdate, OnWalk))
        {
            ai.onMovementUpdate += OnWalk;
        }

        if (!DelegateE.HasDelegate(ai.onReachTarget, OnWalkDone))
        {
            ai.onReachTarget += OnWalkDone;
        }
        RestartStopwatch();
    }
    #endregion

    #region Control

    /// <summary>
    /// Targets are given in the parent's local space. An out-of-range target is first corrected and
    /// dropped if it is still outside. A target closer than the controller's diameter counts as a
    /// tap instead of a walk.
    /// </summary>
    public virtual void StartWalkToPos(Vector3 localPos)
    {
        if (animState == PetAnimState.CustomAnim) { return; }

        if (!TryCorrectTarget(ref localPos)) { return; }

        if (localPos == transform.localPosition) { return; }
        // The world target is formed by adding the local offset to the parent's world position,
        // without applying the parent's rotation or scale.
        Vector3 roomPos = transform.parent.position + localPos;
        float dis = (transform.position - roomPos).magnitude;
        if(characterController.radius * 2 > dis)
        {
            OnSimpleTap();
            return;
        }
        ai.StartPath(transform.position, roomPos);

        // The animator is frozen until the first movement update sets a playback speed that
        // matches the movement.
        animator.speed = 0;

    }
    /// <summary>
    /// Called by the AI on each movement step. Inside the slowdown range the pet blends to idle,
    /// and the blend time grows as speed drops: slowdownDistance 2, slowSpeed 1 and currentSpeed 20
    /// give 2 × 1 × 10 / 20 = 1 second. Otherwise walk playback scales with speed, so 20 × 0.75 /
    /// 10 gives 1.5.
    /// </summary>
    public virtual void OnWalk()
    {
        PauseStopwatch();
        bool slowDowning = ai.IsInSlowRange();
        float curAnimLocalTime = 0;
        if (slowDowning)
        {
            curAnimLocalTime = (ai.slowdownDistance * (1/slowSpeed) * 10) / ai.currentSpeed;
            ApplyAnim(PetAnimState.Idle, curAnimLocalTime);
        }
        else
        {    
            // On the step that first enters Walk, ApplyAnim resets the speed to 1; later steps
            // return early from ApplyAnim and keep this value.
            animator.speed = ai.currentSpeed * walkAnimPlayRate / 10f;
            ApplyAnim(PetAnimState.Walk, 0);
        }
    }
    /// <summary>
    /// Restores normal playback, blends to idle over 0.2 seconds and restarts the boredom
    /// countdown.
    /// </summary>
    public virtual void OnWalkDone()
    {
        animator.speed = 1;
        ApplyAnim(PetAnimState.Idle, 0.2f);
        RestartStopwatch();
    }

    /// <summary>
    /// Stops a walk in progress, turns toward the camera, plays a random tap action and, when
    /// enabled, informs the native host.
    /// </summary>
    public void OnSimpleTap()
    {
        if (animState == PetAnimState.Walk)
        {
            ai.StopPath();
        }
        LookCamera();
        ApplyRandomCustomAnim(PetAnimType.Action);
        OnSimpleTapToNative();
    }

    /// <summary>
    /// Runs only with hybrid native mode on, and sends the role ID and the pet's bundle path with a
    /// leading slash.
    /// </summary>
    protected virtual void OnSimpleTapToNative()
    {
        if (!GameConfig.Ins.useHybridNativeTec) { return; }
        var msg = new NativeConnect.OnClickPetMsg()
        {
            roleID = petController.roomer.role.roleID,
            relativePath = "/" + AssetsManager.GetPetABPath(petType, petID),
        };
        NativeAPI.OnClickUnity(msg);
    }

    /// <summary>
    /// Flattens the direction to the camera onto the horizontal plane, then rotates the pet by the
    /// turn from its current forward to that direction.
    /// </summary>
    public void LookCamera()
    {
        Vector3 lookNormal = petController.roomer.role_camera.cam.transform.position - transform.position;
        lookNormal.y = 0;
        transform.localRotation *= Quaternion.FromToRotation(transform.forward, lookNormal);
    }

    /// <summary>
    /// Chooses a random walk when GetRandomBetween(0, 2) returns 0, and a random boring action
    /// otherwise.
    /// </summary>
    protected virtual void OnBoring()
    {
        if (BraneRex.RandomE.GetRandomBetween(0, 2) == 0)
        {
            ApplyRandomWalk();
        }
        else
        {
            ApplyRandomCustomAnim(PetAnimType.Boring);
        }
    }

    #endregion

    #region Apply
    /// <summary>
    /// Switches the animation state unless it is already current and force is false; leaving
    /// CustomAnim releases the loaded action part. Any state other than Idle or Walk is stored as
    /// CustomAnim and plays the animator's current action clip at once. It then schedules the
    /// return to Idle at clip length plus 0.5 seconds and the boredom restart at clip length plus
    /// 1.
    /// </summary>
    protected void ApplyAnim(PetAnimState anim_state, float duration, bool force = false)
    {
        if (animState == anim_state && !force) { return; }

        var prevState = animState;
        animState = anim_state;
        animator.speed = 1;
        if (prevState == PetAnimState.CustomAnim && animState != PetAnimState.CustomAnim && lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
        if (animState == PetAnimState.Idle)
        {
            animator.CrossFade("idle", duration);
        }
        else if (animState == PetAnimState.Walk)
        {
            animator.CrossFade("walk",duration);
        }
        else
        {
            animState = PetAnimState.CustomAnim;
            var clip = animator.GetClip("action");
            animator.CrossFade("action", 0);
            float duration1 = clip.length;//播放的时间
            RestartAnimState(duration1 + 0.5f);
            RestartStopwatch(duration1 + 1);
        }       
    }

    /// <summary>
    /// Fallback action that plays whatever clip the animator already holds under the action name.
    /// </summary>
    protected void ApplyDefaultAction()
    {
        ApplyAnim(PetAnimState.CustomAnim, 0);
    }

    /// <summary>
    /// 应用自定义动作
    /// </summary>
    protected void ApplyCustomAnim(PetAnimType petAnimType, int ID, Action<bool> callback = null)
    {
        // Releases the previous action part first. If an action is already running, the callback
        // gets true and nothing is loaded. Only Action requests mark CustomAnim before the
        // asynchronous load, which blocks walks and repeated taps while loading; Boring requests
        // leave the state as it is.
        if (lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
        if (animState == PetAnimState.CustomAnim)
        {
            if (callback != null)
            {
                callback(true);
            }
            return;
        }
        DebugE.LogFormat("应用宠物动作: {0}, {1}", petAnimType, ID);
        if (petAnimType == PetAnimType.Action)
        {
            animState = PetAnimState.CustomAnim;
        }
        animator.speed = 1;
        AssetsManager.Ins.LoadPetAnimsFromLocalAB(petType, petID, petAnimType, ID, (GameObject obj) =>
        {
            // Each failure path schedules the state back to Idle and restarts the boredom timer
            // before reporting false.
            if (obj == null)
            {
                DebugE.LogError("LoadPetAnimsFromLocalAB obj == Null!: " + petAnimType + " " + ID);
                RestartAnimState(0);
                RestartStopwatch();
                if (callback != null)
                {
                    callback(false);
                }
                return;
            }
            var animPart = obj.GetComponent<OnePetAnimPart>();
            // Stored before the checks, so even a part without a clip is released on the next
            // action or state change.
            lastCustomAnimPart = animPart;
            if (animPart == null || animPart.clip == null)
            {
                DebugE.LogError("LoadPetAnimsFromLocalAB animPart == Null || animPart.clip == null ! " + petAnimType + " " + ID);
                RestartAnimState(0);
                RestartStopwatch();
                if (callback != null)
                {
                    callback(false);
                }
                return;
            }
            animPart.PlaySoundEffect();

            //播放自定义动作
            string animName = "action";
            // The loaded clip replaces the animator's action clip, and the cross-fade runs only if
            // that replacement succeeded.
            if (animator.ReplaceClip(animPart.clip, animName))
            {
                animator.CrossFade(animName, 0);
            }         
            // For a 3 second clip, the state returns to Idle at 3.5 seconds and the boredom timer
            // restarts at 4. With boringTime 10, the next boredom check therefore fires about 14
            // seconds after the action began.
            float duration = animPart.clip.length;//播放的时间
            RestartAnimState(duration + 0.5f);
            RestartStopwatch(duration + 1);
            Resources.UnloadUnusedAssets();
        });
    }

    /// <summary>
    /// Pauses the boredom timer, then picks a random ID among this pet's animations of the given
    /// type, falling back to the default action when there are none. A failed load restarts the
    /// timer again.
    /// </summary>
    private void ApplyRandomCustomAnim(PetAnimType petAnimType)
    {
        PauseStopwatch();
        int[] IDs = AssetsManager.Ins.GetPetAnims(petType, petID, petAnimType);
        if (IDs == null || IDs.Length == 0)
        {
            ApplyDefaultAction();
            return;
        }
        int randIndex = BraneRex.RandomE.GetRandomBetween(0, IDs.Length);
        ApplyCustomAnim(petAnimType, IDs[randIndex], (bool suc) =>
        {
            if (!suc)
            {
                RestartStopwatch();
            }
        });
    }
    #endregion

    #region Coroutine

    /// <summary>
    /// Coroutines cannot be started on an inactive GameObject, so in that case the state is reset
    /// to Idle at once.
    /// </summary>
    void RestartAnimState(float secs)
    {
        if (gameObject.activeInHierarchy)
        {
            // Any pending reset from an earlier action is stopped before the new one starts.
            if (restartAnimStateCoroutine != null) { StopCoroutine(restartAnimStateCoroutine); }
            restartAnimStateCoroutine = StartCoroutine(RestartAnimStateAsync(secs));
        }
        else
        {
            animState = PetAnimState.Idle;
        }
    }

    IEnumerator RestartAnimStateAsync(float secs)
    {
        yield return new WaitForSeconds(secs);
        animState = PetAnimState.Idle;
    }

    /// <summary>
    /// Picks a random point in the parallelogram spanned by the edges from corner 0 to corners 1
    /// and 3 of the search range. Distances are drawn in hundredths, so an edge of length 3.456
    /// becomes 345 steps of 0.01. Ranges without exactly four corners are ignored.
    /// </summary>
    void ApplyRandomWalk()
    {
        PauseStopwatch();
        Vector3[] range = petController.roomer.pathFinder.petSearchRange;
        if (range == null || range.Length != 4) { return; }
        float widthA = (range[1] - range[0]).magnitude;
        float widthB = (range[3] - range[0]).magnitude;

        float width1 = BraneRex.RandomE.GetRandomBetween(0, (int)(widthA * 100)) / 100f;
        float width2 = BraneRex.RandomE.GetRandomBetween(0, (int)(widthB * 100)) / 100f;
        Vector3 pos = range[0] + (range[1] - range[0]).normalized * width1 + (range[3] - range[0]).normalized * width2;
        // Converted into the pet controller's local space before it is handed to StartWalkToPos.
        pos = petController.transform.InverseTransformPoint(pos);
        this.StartWalkToPos(pos);
    }
    #endregion

    /// <summary>
    /// Counts only while the room is visible; a boringTime of 10 means more than 10000 elapsed
    /// milliseconds.
    /// </summary>
    void Update()
    {
        if (!petController.roomer.isVisible) { return; }
        if (stopwatch != null && stopwatch.ElapsedMilliseconds > boringTime * 1000)
        {
            OnBoring();
        }
    }

    /// <summary>
    /// Removes the AI handlers and unloads the pet's asset bundle, looked up by the same path used
    /// when sending taps to the native host.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (DelegateE.HasDelegate(ai.onReachTarget, OnWalkDone))
        {
            ai.onReachTarget -= OnWalkDone;
        }
        if (DelegateE.HasDelegate(ai.onMovementUpdate, OnWalk))
        {
            ai.onMovementUpdate -= OnWalk;
        }

        string bundleName = AssetsManager.GetPetABPath(petType, petID);
        BraneRex.AB.AssetBundleManager.Ins.UnloadBundle(bundleName, false);
    }

    protected void RestartStopwatch()
    {
        inStopwatching = true;
        stopwatch.Restart();
    }

    /// <summary>
    /// Delayed restart; a newer call cancels the older pending one. An inactive object restarts
    /// immediately, since it cannot run coroutines.
    /// </summary>
    protected void RestartStopwatch(float secs)
    {
        if (gameObject.activeInHierarchy)
        {
            if (restartStopwatchCoroutine != null) { StopCoroutine(restartStopwatchCoroutine); }
            restartStopwatchCoroutine = StartCoroutine(RestartStopwatchAsync(secs));
        }
        else
        {
            RestartStopwatch();
        }
    }

    /// <summary>
    /// Also cancels a pending delayed restart, so a paused timer stays at zero until something
    /// restarts it explicitly.
    /// </summary>
    protected void PauseStopwatch()
    {
        if (restartStopwatchCoroutine != null) { StopCoroutine(restartStopwatchCoroutine); }
        inStopwatching = false;
        stopwatch.Stop();
        stopwatch.Reset();
    }

    IEnumerator RestartStopwatchAsync(float secs)
    {
        yield return new WaitForSeconds(secs);
        RestartStopwatch();
    }

    /// <summary>
    /// A target outside the range keeps its x but moves to y 0 and to the z of range corner 3 in
    /// parent space, and is then checked again. Any exception during the correction leaves the
    /// position unchanged, and the recheck decides.
    /// </summary>
    bool TryCorrectTarget(ref Vector3 pos)
    {
        if (IsPointInRange(pos)) { return true; }
        try
        {
            pos.Set(pos.x, 0, transform.parent.InverseTransformPoint(pathFinder.pathFinderRange[3]).z);
        }
        catch { }
        return IsPointInRange(pos);
    }

    /// <summary>
    /// The range getter returns a copy, so converting its corners into parent space in place leaves
    /// the stored corners untouched. Only x and z are tested against the four corners.
    /// </summary>
    bool IsPointInRange(Vector3 pos)
    {
        var range = pathFinder.pathFinderRange;
        if (range == null) { return false; }
        var roomeParent = transform.parent;

        for (int i = 0; i < range.Length; i++)
        {
            range[i] = roomeParent.InverseTransformPoint(range[i]);
        }

        Vector2 pointA = new Vector2(pos.x, pos.z);
        var areaA = new Vector2[] {
                    new Vector2(range[0].x, range[0].z),
                    new Vector2(range[1].x, range[1].z),
                    new Vector2(range[2].x, range[2].z),
                    new Vector2(range[3].x, range[3].z)};
        return MathfE.IsPointInRect(pointA, areaA);
    }
}
