/*
 * Builds a two-level menu panel that drives the current role, the camera preview, animations, pets
 * and accessories. Start hides the submenu, fills the top row through the UpdateMenuGrid coroutine
 * and, in the runtime editor, opens the device-camera preview. Clicking a top button highlights
 * its label and rebuilds the submenu from that menu's items. Clicking a sub button is routed first
 * by the parent menu's menuID, then by the item's menuID, to RoleManager, CameraManager or
 * FaceTrackManager calls. Update keeps the menuObjs visibility in step with menuShowToogle.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BraneRex.Date;
using BraneRex.UI.UGUI;
using BraneRex;
using BraneRex.UnityRenderer;
using BraneRex.IO;
using BraneRex.AB;

public class MainPanel : MonoBehaviour, IDragHandler,IPointerDownHandler,IPointerUpHandler
{
    /// <summary>
    /// Supplies roleOPMenu and cameraOPMenu, the first two menus in the top row.
    /// </summary>
    public SuitupMenuAsset config;
    public LayoutGroup menuGroup;
    public LayoutGroup subMenuGroup;
    public GameObject subMenuObj;
    public RawImage previewImage;

    public GameObject btn_right_bottom;
    public Toggle clearToogle;
    public Toggle useLocalToogle;
    public Toggle menuShowToogle;

    /// <summary>
    /// Objects shown or hidden together by SetMenuObjsActive; menuIsShow records the last state
    /// applied so Update acts only on a change.
    /// </summary>
    public GameObject[] menuObjs;
    private bool menuIsShow = true;

    /// <summary>
    /// The same prefab is used for both top-row and submenu buttons.
    /// </summary>
    string btnPrefabPath = "Prefabs/UI/Item/MainPanelBtnItem";
    private List<string> roleNames = new List<string>();

    private List<OneMenuData> menus = new List<OneMenuData>();
    /// <summary>
    /// Role IDs that PreloadForTPT generates and that StartTPT receives, in this order.
    /// </summary>
    private string[] roleIDs = new string[] {"main", "111"};

    /// <summary>
    /// Flipped by OnToggleTrack; true while face tracking drives the current role.
    /// </summary>
    bool inTracking = false;
    bool preloaed = false;

    /// <summary>
    /// Reads RoleManager's current role on every access, so handlers act on whichever role is
    /// current at click time; it can be null, which several handlers check.
    /// </summary>
    private Role role
    {
        get
        {
            return RoleManager.Ins.currentRole;
        }
    }

    /// <summary>
    /// 当前是否处于触摸状态
    /// </summary>
    bool isOnTouch = false;

    /// <summary>
    /// The preview click is subscribed before the preview may be opened; outside the runtime editor
    /// both toggles start off, so OnSelectSex captures from the camera and resets only on a sex
    /// change.
    /// </summary>
    void Start()
    {
        subMenuObj.SetActive(false);
        roleNames = GetRoleNames();

        StartCoroutine(UpdateMenuGrid(config));

        EventTriggerListener.Get(previewImage.gameObject).onClick += OnClickPreview;

        if (ApplicationE.isRuntimeEditor)
        {
            OpenPreview();
            btn_right_bottom.gameObject.SetActive(true);
        }
        else 
        {
            useLocalToogle.isOn = false;
            clearToogle.isOn = false;
        }
    }

    /// <summary>
    /// Destroy takes effect at end of frame, so the yield lets old buttons go before new ones are
    /// added. Top-row order is role ops, camera ops, role IDs, four animation menus, pets, then
    /// accessory menus; null results are skipped.
    /// </summary>
    private IEnumerator UpdateMenuGrid(SuitupMenuAsset asset)
    {
        //销毁物体
        for (int i = menuGroup.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(menuGroup.transform.GetChild(i).gameObject);
        }

        // A fresh list, so repeated runs do not pile up menus from earlier runs.
        menus = new List<OneMenuData>();

        yield return null;

        menus.Add(config.roleOPMenu);
        menus.Add(config.cameraOPMenu);
        var roleIDMenu = GetRoleIDMenuData();
        if (roleIDMenu != null)
        {
            menus.Add(roleIDMenu);
        }
        var anims = GetAnimMenuData();
        if (anims != null)
        {
            menus.AddRange(anims);
        }
        var pet = GetPetMenuData();
        if (pet != null)
        {
            menus.Add(pet);
        }

        var accMenus = ACCAssetConfig.Ins.GetACCMenuDatas();
        if (accMenus != null) 
        {
            menus.AddRange(accMenus);
        }

        // Each button's click closure keeps its own menu, which OnClickMenu uses to build the
        // submenu.
        for (int i=0;i<menus.Count;i++)
        {
            LoadMenuButton(menus[i]);   
        }

        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// An unknown menuID does nothing. Role ID menus share the accessory handler, "anim_menu" from
    /// GetAnimMenuData goes to OnClickRoleAnimItem and "AnimMenuData" goes to OnClickAnimItem.
    /// </summary>
    private void OnClickItem(GameObject obj, OneMenuData menu, OneMenuItemData data)
    {
        SwitchRoleControllerMode(RoleControllerMode.UI);
        switch (menu.menuID)
        {
            case "RoleOPMenuData":
                OnClickRoleOPItem(obj, data);
                break;
            case "CameraOPMenuData":
                OnClickCameraOPItem(obj, data);
                break;
            case "create_role":
                OnClickCreateRoleItem(obj, data);
                break;
            case "create_pet":
                OnClickCreatePetItem(obj, data);
                break;
            case "acc_menu":
                OnClickACCItem(obj, data);
                break;
            case "AnimMenuData":
                OnClickAnimItem(obj,data);
                break;
            case "TPTMenuData":
                OnClickTPTItem(obj,data);
                break;
            case "RoleIDMenuData":
                OnClickACCItem(obj, data);
                break;
            case "anim_menu":
                OnClickRoleAnimItem(obj, data);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// UI (the menus drive the role) is the only controller mode, so there is nothing to switch.
    /// </summary>
    void SwitchRoleControllerMode(RoleControllerMode mode)
    {
    }

    /// <summary>
    /// Item menuIDs are matched exactly, including spaces and case, as in "Face Up"; "Save" writes
    /// the current role's config with no callback.
    /// </summary>
    private void OnClickRoleOPItem(GameObject obj,OneMenuItemData data)
    {
        switch(data.menuID)
        {
            case "male":
                OnSelectSex(true);
                break;
            case "female":
                OnSelectSex(false);
                break;
            case "male_batch":
                OnSelectBatch(true);
                break;
            case "female_batch":
                OnSelectBatch(false);
                break;
            case "Save":
                RoleManager.Ins.currentRole.SaveConfig(null);
                break;
            case "Face Up":
                Facepup();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// SwitchCam opens or closes the preview depending on camopen.
    /// </summary>
    private void OnClickCameraOPItem(GameObject obj, OneMenuItemData data)
    {
        switch (data.menuID)
        {
            case "Full":
                CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Full, false);
                break;
            case "Half":
                CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Half, false);
                break;
            case "TQHalf":
                CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.TQHalf, false);
                break;
            case "Face Track Swith":
                OnToggleTrack();
                break;
            case "Reset_Rot":
                RoleManager.Ins.currentRole.ResetRotate();
                break;
            case "SwitchCam":
                if (camopen) 
                {
                    ClosePreview();
                }
                else 
                {
                    OpenPreview();
                }
                break;
            case "Mirror":
                OnMirror();
                break;
        }
    }

    /// <summary>
    /// The item's display name, a ConfigData subdirectory name from GetRoleIDMenuData, is passed as
    /// the role ID.
    /// </summary>
    private void OnClickCreateRoleItem(GameObject obj, OneMenuItemData menuItemdata)
    {
        InitRoleData data = new InitRoleData(menuItemdata.menuName, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity, false);
        data.needRotate = true;
        data.initCallback = suc =>
        {
            DebugE.Log("角色" + this.name + "加载完成");
        };
        RoleManager.Ins.GenerateRole(data);
    }

    /// <summary>
    /// menuID is parsed as the pet's numeric ID, falling back to 0 when parsing fails; menuType
    /// holds the PetType set in GetPetMenuData, e.g. file "pet_3.u3d" gives menuID "3" and
    /// ApplyPet(type, 3, ...).
    /// </summary>
    private void OnClickCreatePetItem(GameObject obj, OneMenuItemData data)
    {
        if (role == null) return;
        int id = 0;
        int.TryParse(data.menuID,out id);
        role.petController.ApplyPet((PetType)data.menuType,id,suc => { });
    }
    /// <summary>
    /// Same parsing as pets: menuType carries the AnimType and menuID the numeric clip ID, 0 if
    /// unparsable.
    /// </summary>
    private void OnClickRoleAnimItem(GameObject obj, OneMenuItemData data)
    {
        if (role == null) return;
        int id = 0;
        int.TryParse(data.menuID, out id);
        role.currentRolePresenter.roleAnimator.SwitchCustomAnimationMode((AnimType)data.menuType, id, (clip, suc) => { });
    }
    /// <summary>
    /// On success the role config is saved so the new part persists; failures are ignored.
    /// </summary>
    private void OnClickACCItem(GameObject obj, OneMenuItemData data)
    {
        if (role.currentRolePresenter == null) return;

        int id = 0;
        int.TryParse(data.menuID, out id);
        role.currentRolePresenter.suituper.Suitup((ACCPart)data.menuType,id,false,(suc,error)=> 
        {
            if (suc) 
            {
                //设置完模型 保存配置
                role.SaveConfig(null);
            }
        });
    }

    /// <summary>
    /// Same as OnClickRoleAnimItem but passes no callback and checks only the presenter.
    /// </summary>
    private void OnClickAnimItem(GameObject obj, OneMenuItemData data)
    {
        if (role.currentRolePresenter == null) return;

        int id = 0;
        int.TryParse(data.menuID, out id);
        role.currentRolePresenter.roleAnimator.SwitchCustomAnimationMode((AnimType)data.menuType, id, null);
    }

    /// <summary>
    /// menuID is an integer command: -2 preloads all roleIDs, -1 exits TPT, and any other value, 0
    /// if unparsable, starts TPT with that ID.
    /// </summary>
    private void OnClickTPTItem(GameObject obj, OneMenuItemData data)
    {
        int id = 0;
        int.TryParse(data.menuID, out id);

        if (id == -2)
        {
            PreloadForTPT();
            return;
        }

        if (id == -1)
        {
            RoleManager.Ins.ExitTPT();
            return;
        }

        //进入ID模式需要按照顺序发包
        RoleManager.Ins.StartTPT(roleIDs, id, null);
    }

    #region 拍照
    /// <summary>
    /// Set true only when InitPreview passes the native check; ClosePreview resets it.
    /// </summary>
    bool camopen = false;
    void OpenPreview()
    {
        InitPreview();
    }

    void ClosePreview() 
    {
        camopen = false;
        CameraManager.Ins.deviceCamController.CloseDeviceCamera();
        previewImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// With useHybridNativeTec the preview stays hidden and camopen stays false, so SwitchCam tries
    /// to open it again on the next click.
    /// </summary>
    void InitPreview()
    {
        //UI预览
        if (GameConfig.Ins.useHybridNativeTec)
        {
            previewImage.gameObject.SetActive(false);
            return;
        }

        camopen = true;
        previewImage.gameObject.SetActive(true);

        DeviceCameraController deviceCameraController = CameraManager.Ins.deviceCamController;

        if (previewImage == null)
        {
            DebugE.LogError("预览窗口不存在");
            deviceCameraController.OpenDeviceCamera((enable, camTexture) =>
            {
                if (!enable)
                {
                    DebugE.LogError("开启摄像头失败");
                }
            });
        }
        else if (!deviceCameraController.hasWebCam)
        {
            // No camera: a 100 by 100 white square is shown instead.
            previewImage.texture = Texture2D.whiteTexture;
            previewImage.GetComponent<RectTransform>().sizeDelta = new Vector2(100, 100);
        }
        else
        {
            //根据摄像头的宽高等比调整预览窗口的大小，同时反转摄像头
            int height = (int)((float)deviceCameraController.defaultHeight / deviceCameraController.defaultWidth * 300);

            //调整摄像头的宽高
            previewImage.GetComponent<RectTransform>().sizeDelta = new Vector2(300, height);
            // Width is fixed at 300 and height keeps the camera's aspect; anchoring at minus half
            // the size, e.g. 1280 by 720 gives height 168 and position (-150, -84).
            previewImage.GetComponent<RectTransform>().anchoredPosition = new Vector2(-150, -height / 2);

            //启动摄像头
            deviceCameraController.OpenDeviceCamera((enable, camTexture) =>
            {
                if (enable)
                {
                    previewImage.texture = camTexture;
                    // Rotating by the negative videoRotationAngle shows a rotated camera feed
                    // upright.
                    previewImage.GetComponent<RectTransform>().localEulerAngles = new Vector3(0, 0, -deviceCameraController.camTexture.videoRotationAngle);
                }
                else
                {
                    DebugE.LogError("开启摄像头失败");
                    previewImage.texture = Texture2D.whiteTexture;
                    previewImage.GetComponent<RectTransform>().sizeDelta = new Vector2(100, 100);
                }
            });
        }
    }

    /// <summary>
    /// Saves whatever texture the preview shows as a PNG in the debug path's ScreenCut folder,
    /// named by the current date string; the folder is created first if missing.
    /// </summary>
    void OnClickPreview(GameObject obj)
    {
        Texture texture = previewImage.mainTexture;
        string path = UnityE.debugPath + "/ScreenCut/";
        string fileName = DateExpansion.GetNowDateString();
        FileExpansion.CheckOrCreateFloder(path);
        TextureExpansion.SaveTexture2DToPng(texture, fileName, path);
        DebugE.Log("已保存截图至:" + path + fileName);
    }
    #endregion

    #region 主菜单
    /// <summary>
    /// The button object is named after menu.menuID and labelled with menu.menuName.
    /// </summary>
    void LoadMenuButton(OneMenuData menu)
    {
        GameObject btnObj = UnityE.LoadPrefab(btnPrefabPath, menuGroup.transform, menu.menuID);
        btnObj.GetComponent<MainPanelBtnItem>().SetText(menu.menuName);

        ButtonEventListener.Get(btnObj).onClick += (obj) => { OnClickMenu(obj, menu); };
    }

    /// <summary>
    /// Label of the highlighted top-row button, or null when none; OnSelectSex clears it after
    /// hiding the submenu so the next click selects again.
    /// </summary>
    Text lastSelectMenuLabel;
    /// <summary>
    /// Clicking the already selected button deselects it and hides the submenu; otherwise the
    /// submenu is shown only if the menu has items and is rebuilt from them.
    /// </summary>
    void OnClickMenu(GameObject obj, OneMenuData menu)
    {
        if (!UpdateSelectLabel(obj.GetComponentInChildren<Text>()))
        {
            subMenuObj.SetActive(false);
            return;
        }

        bool enable = menu.items != null && menu.items.Length > 0;

        if (subMenuObj.activeInHierarchy != enable)
        {
            subMenuObj.SetActive(enable);
        }

        //删除所有子菜单
        for (int i = subMenuGroup.transform.childCount - 1; i >= 0; i--)
        {
            // DestroyImmediate removes old sub buttons at once, before new ones are added under
            // the same parent in this call.
            UnityEngine.Object.DestroyImmediate(subMenuGroup.transform.GetChild(i).gameObject);
        }

        if (menu.items != null)
        {
            for (int i = 0; i < menu.items.Length; i++)
            {
                OneMenuItemData item = menu.items[i];
                GameObject btnObj = UnityE.LoadPrefab(btnPrefabPath, subMenuGroup.transform, item.menuName);
                btnObj.GetComponent<MainPanelBtnItem>().SetText(item.menuName);
                // item is declared inside the loop, so each closure keeps its own item.
                ButtonEventListener.Get(btnObj).onClick += (tobj) => { OnClickItem(tobj, menu, item); };
            }
        }
    }

    /// <summary>
    /// Does nothing when onClick is null; otherwise adds a top-row button that calls onClick with
    /// the given id.
    /// </summary>
    void LoadBasicButton(string name, string id, Action<GameObject,string> onClick)
    {
        if (onClick == null) return;

        GameObject btnObj = UnityE.LoadPrefab(btnPrefabPath, menuGroup.transform, name);
        btnObj.GetComponent<MainPanelBtnItem>().SetText(name);

        ButtonEventListener.Get(btnObj).onClick += (obj) => { onClick(obj, id); };
    }


    #endregion

    #region 拖拽
    public void OnDrag(PointerEventData eventData)
    {
    }

    /// <summary>
    /// isOnTouch stays true between pointer down and pointer up on this panel.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        isOnTouch = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isOnTouch = false;
    }
    #endregion


    #region 控制
    /// <summary>
    /// Generates one role per roleIDs entry; the entry equal to the current role's roleID has
    /// isPreload cleared before generation.
    /// </summary>
    void PreloadForTPT()
    {
        for (int i = 0; i < roleIDs.Length; i++)
        {
            string roleid = roleIDs[i];
            InitRoleData data = new InitRoleData(roleid, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity, true);
            data.needRotate = true;
            data.initCallback = suc =>
            {
                DebugE.LogError("initCallback: " + roleid);
            };
            if (roleIDs[i] == RoleManager.Ins.currentRole.roleID)
            {
                data.isPreload = false;
            }
            DebugE.LogError("GenerateRole: " + roleid + " " + data.isPreload);
            RoleManager.Ins.GenerateRole(data);
        }
    }

    /// <summary>
    /// Starts a timing watch, hides the submenu and clears the selection before choosing how to
    /// build the role; in the native face mode it stops there.
    /// </summary>
    void OnSelectSex(bool isMale)
    {
        InitTimeDebuger.StartWatch_HeadbundleCreate();

        subMenuObj.SetActive(false);
        lastSelectMenuLabel = null;

        string roleID = GameMain.Ins.firstLoadRole;

        if (Global.Ins.faceMode == FaceMode.Elnoria_FromNative)
        {
            return;
        }

        InitRoleData data = new InitRoleData(roleID, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity, false);

        data.isMale = isMale;

        //角色检测，如果选中角色不一致，则重置，
        var role = RoleManager.Ins.FindRole(roleID);
        // Resets when the clear toggle is on or an existing role with this ID has the other sex,
        // e.g. male chosen over a female role gives true; no existing role with the toggle off
        // gives false.
        data.resetAll = clearToogle.isOn || (role!=null && !(isMale == role.sex));
        data.rebuildRoleBundle = true;

        //桌面服务端发包 就不要拍照截图了
        if (Global.Ins.faceMode == FaceMode.Elnoria_FromLocalServerBundle)
        {
            // The local-server bundle mode generates with no image bytes.
            RoleManager.Ins.GenerateRolePC(data, null, FaceMode.Elnoria_FromLocalServerBundle);
            return;
        }

        // With the local toggle the bytes come from a picked file, and nothing happens if the pick
        // fails; otherwise a frame is captured from the device camera at once.
        if (useLocalToogle.isOn)
        {
            FileExpansion.OpenExploerForPictureOnPC((suc, path) =>
            {
                if (suc)
                {
                    byte[] getBytes = FileExpansion.ReadBytes(path);
                    RoleManager.Ins.GenerateRolePC(data, getBytes, Global.Ins.faceMode);
                }
            });
        }
        else
        {
            var capbytes = CameraManager.Ins.deviceCamController.CaptureCamera();

            RoleManager.Ins.GenerateRolePC(data, capbytes, Global.Ins.faceMode);
        }
    }

    void OnSelectBatch(bool isMale)
    {
    }

    /// <summary>
    /// Returns false and clears the selection when the same label is clicked twice; otherwise moves
    /// the blue highlight to the new label, restores the old one to black and returns true.
    /// </summary>
    bool UpdateSelectLabel(Text uILabel)
    {
        if (lastSelectMenuLabel == uILabel)
        {
            lastSelectMenuLabel.color = Color.black;
            lastSelectMenuLabel = null;
            return false;
        }
        else
        {
            if (lastSelectMenuLabel != null)
                lastSelectMenuLabel.color = Color.black;
            uILabel.color = Color.blue;
            lastSelectMenuLabel = uILabel;
            return true;
        }
    }

    /// <summary>
    /// Flips the current role's mirror state.
    /// </summary>
    void OnMirror()
    {
        if (role == null) return;
        role.SetMirror(!role.mirror);   
    }

    /// <summary>
    /// The presenter switches to Facetrack before the tracker starts, and the tracker stops before
    /// the presenter returns to Normal.
    /// </summary>
    void OnToggleTrack()
    {

        inTracking = !inTracking;

        //控制房间里生成的角色
        if (inTracking)
        {
            RoleManager.Ins.currentRole.currentRolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Facetrack, false);

            FaceTrackManager.Ins.StartRoleFaceTracker(RoleManager.Ins.currentRole.roleID, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity, true, true, true);
        }
        else
        {
            FaceTrackManager.Ins.StopRoleFaceTracker(RoleManager.Ins.currentRole.roleID);
            RoleManager.Ins.currentRole.currentRolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Normal, false);
        }
    }

    /// <summary>
    /// Closes the camera, stops all face trackers and saves the config, swaps this panel for the
    /// face-edit panel, then regenerates the last role in facepup mode with no tracker; Faceup
    /// animation is set only if generation succeeds.
    /// </summary>
    void Facepup()
    {
        if (role == null) return;
        CameraManager.Ins.deviceCamController.CloseDeviceCamera();
        FaceTrackManager.Ins.StopRoleFaceTrackerAll();
        role.SaveConfig(null);

        //打开换脸UI
        UIManager.Ins.RemovePanel("MainPanel");
        UIManager.Ins.ShowNGUIPanel("FaceupPanel");

        InitRoleData data = RoleManager.Ins.GetLastRoleInitData();
        data.mode = BSGeneratorMode.ElnoriaFacepup;
        data.trackerType = FaceTrackerType.None;
        data.initCallback = (suc) => 
        {
            if (suc)
            {
                RoleManager.Ins.currentRole.currentRolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Faceup, false);
            }
        };
        RoleManager.Ins.GenerateRole(data);
    }


    #endregion

    #region 测试临时
    /// <summary>
    /// 点击打开本地文件获取
    /// </summary>
    void OnClickSelectFromPath(string title, Action<bool,string> callback)
    {
        if (callback == null) return;

        // Fills an OpenFileDlg struct for GetOpenFileName; on success the callback gets true and
        // the chosen path from ofn.file, otherwise false and null.
        var ofn = new OpenFileDlg();
        ofn.structSize = Marshal.SizeOf(ofn);
        ofn.filter = "";
        // The max lengths are read from the 256 and 64 character buffers so they stay in step with
        // them.
        ofn.file = new string(new char[256]);
        ofn.maxFile = ofn.file.Length;
        ofn.fileTitle = new string(new char[64]);
        ofn.maxFileTitle = ofn.fileTitle.Length;
        ofn.title = title;
        ofn.defExt = "txt";
        ofn.flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000200 | 0x00000008;

        if (OpenFileDialog.GetOpenFileName(ofn))
        {
            callback(true, ofn.file);
        }
        else
        {
            callback(false, null);
        }
    }

    /// <summary>
    /// Names of the subdirectories under the persistent data path's U3D/ConfigData folder.
    /// </summary>
    List<string> GetRoleNames()
    {
        return FileExpansion.GetAllSubdirectoryName(string.Format("{0}/U3D/ConfigData/", ApplicationE.persistentDataPath));
    }
    #endregion


    #region 角色ID
    OneMenuData GetRoleIDMenuData()
    {
        // Each ConfigData subdirectory beside the local bundle path becomes one item whose name is
        // also the role ID used in OnClickCreateRoleItem; items get no menuID.
        List<string> idPaths = FileExpansion.GetAllSubdirectoryName(AssetBundleManager.Ins.localSDABPath + "/../ConfigData/");
        OneMenuData menuData = new OneMenuData();
        menuData.menuName = "角色";
        menuData.menuID = "create_role";

        menuData.items = new OneMenuItemData[idPaths.Count];
        for (int j = 0; j < menuData.items.Length; j++)
        {
            menuData.items[j] = new OneMenuItemData()
            {
                menuName = idPaths[j],
            };
        }
        return menuData;
    }
    #endregion

    #region 换装
    private List<OneMenuData> GetAnimMenuData()
    {
        List<OneMenuData> menus = new List<OneMenuData>();
        // AnimType values 0 to 3 each get a menu titled by the type, all with menuID "anim_menu".
        for (int i = 0; i < 4; i++)
        {
            AnimType type = (AnimType)i;

            OneMenuData menuData = new OneMenuData();
            menuData.menuName = type.convertToString();
            menuData.menuID = "anim_menu";

            List<OneMenuItemData> itemDatas = new List<OneMenuItemData>();

            List<string> filePaths = FileExpansion.GetAllFilesBySuffix(AssetBundleManager.Ins.localSDABPath + AssetsManager.GetRoleAnimABPath(type), new string[] { ".u3d" });
            if (filePaths != null)
            {
                for (int j = 0; j < filePaths.Count; j++)
                {
                    try
                    {
                        OneMenuItemData item = new OneMenuItemData();
                        item.menuName = Path.GetFileNameWithoutExtension(filePaths[j]);
                        item.menuType = type;
                        // A file named "idle_12.u3d" gives menuID "12", and "a_007" gives "7";
                        // names without a second '_' part or with a non-numeric one throw and are
                        // skipped by the empty catch.
                        item.menuID = int.Parse(item.menuName.Split('_')[1]).ToString();
                        itemDatas.Add(item);
                    }
                    catch { }
                }
            }
            menuData.items = itemDatas.ToArray();
            menus.Add(menuData);
        }
        return menus;
    }
    #endregion

    #region 宠物
    OneMenuData GetPetMenuData()
    {
        OneMenuData menuData = new OneMenuData();
        menuData.menuName = "宠物";
        menuData.menuID = "create_pet";
        List<OneMenuItemData> itemDatas = new List<OneMenuItemData>();

        // PetType values 0 and 1 are scanned into one flat menu; each item keeps its PetType in
        // menuType.
        for (int i = 0; i < 2; i++)
        {
            PetType type = (PetType)i;
            List<string> filePaths = FileExpansion.GetAllFilesBySuffix(AssetBundleManager.Ins.localSDABPath + AssetsManager.GetPetABPath(type), new string[] { ".u3d" });
            // A type with no file list is skipped.
            if (filePaths == null) continue;
            for (int j = 0; j < filePaths.Count; j++)
            {
                try
                {
                    OneMenuItemData item = new OneMenuItemData();
                    item.menuName = Path.GetFileNameWithoutExtension(filePaths[j]);
                    item.menuType = type;
                    item.menuID = int.Parse(item.menuName.Split('_')[1]).ToString();
                    itemDatas.Add(item);
                }
                catch { }
            }
        }
        menuData.items = itemDatas.ToArray();

        return menuData;
    }

    #endregion

    /// <summary>
    /// The state is recorded before the null check, so Update stops retrying even when there are no
    /// objects.
    /// </summary>
    void SetMenuObjsActive(bool enable)
    {
        menuIsShow = enable;

        if (menuObjs == null) return;
        for (int i=0;i< menuObjs.Length;i++) 
        {
            menuObjs[i].SetActive(enable);
        }
    }

    /// <summary>
    /// Polls the toggle every frame and applies it only on a change.
    /// </summary>
    void Update()
    {
        if (menuShowToogle.isOn != menuIsShow) 
        {
            SetMenuObjsActive(menuShowToogle.isOn);
        }
    }
}
