/*
 * Builds a two-level NGUI menu from config. The top grid gets fixed Save and Reset buttons
 * followed by one button per configured menu, and clicking a menu rebuilds the sub-menu grid with
 * that menu's items. Clicking an item shows either the slider bound to a face-shaping option or
 * the color swatches, and currentFaceupItem routes slider and swatch input to the current role's
 * suituper. Save writes the role config, and only on success regenerates the role and switches to
 * MainPanel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In OnColorChange only Body, Lips, EyeL, EyeR and Hair change a color; the other values do
/// nothing there.
/// </summary>
public enum BodyPart
{
    None,
    Body,
    Lips,
    Eyes,
    EyeL,
    EyeR,
    Hair,
    Head,
    Brow,
    Lash,
    Beard,
    Tooth,
    Sockes,
    Clothes,
    Glasses,
    Shoes,
    Earrings,
    Headwear,
    Pants,
    Necklace,
    Hat
}

public class FaceupPanel : MonoBehaviour
{
    public FaceupMenuAsset config;

    string btnPrefabPath = "Prefabs/UI/Item/Button";

    [Header("Menu")] public UIScrollView menuScrollView;
    public UIGrid menuGrid;

    [Header("Sub Menu")] public UIScrollView subMenuScrollView;
    public UIGrid subMenuGrid;
    public GameObject subMenuBG;

    [Header("Slider")] public UIWidget sliderContainer;
    public UISlider slider;
    public UILabel sliderLabel;

    [Header("Color")] public UIWidget colorContainer;
    public UIScrollView colorScrollView;
    public UIGrid colorGrid;

    public GameObject btnModel;

    public Vector3[] camPoss = new Vector3[]
    {
        new Vector3(0f, 243.2f, 665.2f),
        new Vector3(0f, 149f, 233f)
    };

    public Vector3[] camRotate = new Vector3[]
    {
        new Vector3(12.657f, 180f, 0f),
        new Vector3(0f, 180f, 0f)
    };
    
    /// <summary>
    /// Read fresh on every access, so each call targets whatever role is current at that moment.
    /// </summary>
    RolePresenter role
    {
        get { return RoleManager.Ins.currentRole.currentRolePresenter; }
    }

    /// <summary>
    /// Parallel arrays: index i pairs the ID passed to OnClickBasicMenu with its button label.
    /// </summary>
    string[] menuIDs = new string[] { "Save", "Reset" };
    string[] menuNames = new string[] { "保存", "重置" };
    
    int lastCamIndex;
    float[] bsDatas;

    UILabel lastSelectMenuLabel;
    UILabel lastSelectItemLabel;
    /// <summary>
    /// Null until an item is clicked, and cleared whenever a top-level menu opens; the slider and
    /// color handlers ignore input while it is null or of the other type.
    /// </summary>
    FaceupItemData currentFaceupItem;
    float lastValue;
    float[] lastBSDatas;

    /// <summary>
    /// All panels start hidden. Each swatch listener passes the clicked swatch, whose sprite color
    /// becomes the new color. The slider delegate is bound to OnSliderChange by method name.
    /// </summary>
    void Start()
    {
        SwitchSubMenuPanel(false);
        SwitchColorPanel(false);
        SwitchSliderPanel(false);

        //添加颜色事件
        for (int i = 0; i < colorGrid.transform.childCount; ++i)
        {
            UIEventListener.Get(colorGrid.transform.GetChild(i).gameObject).onClick += (obj) =>
            {
                OnColorChange(obj);
            };
        }
        //添加滑动条事件
        EventDelegate del = new EventDelegate(this, "OnSliderChange");
        slider.onChange.Add(del);

        StartCoroutine(UpdateMenuGrid(config.menus));
    }

    void OnClickBasicMenu(GameObject obj, string name)
    {
        SwitchSubMenuPanel(false);
        SwitchSliderPanel(false);
        SwitchColorPanel(false);

        UpdateSelectMenuLabel(obj.GetComponentInChildren<UILabel>());

        switch (name)
        {
            case "Save":
                OnDone();
                break;

            case "Reset":
                Reset();
                // After a reset the slider is moved to the option's current value, so it shows the
                // zeroed state.
                if (currentFaceupItem != null && currentFaceupItem.type == FaceupItemType.Slider)
                    slider.value = GetCurrentSliderValue();
                break;

        }
    }

    void OnClickMenu(GameObject obj, FaceupMenuData data)
    {
        UpdateSelectMenuLabel(obj.GetComponentInChildren<UILabel>());

        SwitchSubMenuPanel(true);
        SwitchSliderPanel(false);
        SwitchColorPanel(false);

        StartCoroutine(UpdateSubMenuGrid(data.items));

        // With the item cleared, the next item click counts as the first, so the camera moves
        // again.
        lastSelectItemLabel = null;
        currentFaceupItem = null;
    }

    void OnClickItem(GameObject obj, FaceupItemData data)
    {
        UpdateSelectItemLabel(obj.GetComponentInChildren<UILabel>());

        // The camera only moves when no item was selected or the new item faces a different
        // direction, so switching between items with the same direction keeps the view still.
        if ((currentFaceupItem != null && currentFaceupItem.direction != data.direction) || currentFaceupItem == null)
        {
            CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Half, true);
            CameraManager.Ins.ToogleRoleCameraLook(data.direction);
        }

        currentFaceupItem = data;

        if (data.type == FaceupItemType.Slider)
        {
            SwitchColorPanel(false);
            SwitchSliderPanel(true, data.menuName);

            slider.value = GetCurrentSliderValue();
        }
        else if (data.type == FaceupItemType.Color)
        {
            SwitchSliderPanel(false);
            SwitchColorPanel(true);
        }
    }

    void OnColorChange(GameObject obj)
    {
        if (currentFaceupItem == null || currentFaceupItem.type != FaceupItemType.Color) return;

        Color col = obj.GetComponent<UI2DSprite>().color;
        // Channels are scaled to 0–255 with alpha fixed at 255; for example, Color(1, 0.5, 0)
        // gives {255, 127.5, 0, 255}.
        float[] colF = { col.r * 255, col.g * 255, col.b * 255, 255f };


        if (currentFaceupItem.typeForColor == BodyPart.Body)
        {
            role.suituper.SetSkinMixColor(colF);
        }
        else if (currentFaceupItem.typeForColor == BodyPart.Lips)
        {
            // Lips do not take the raw color: ColorConfig maps it to a LipsColor index that
            // depends on role.isMale, and that index is applied.
            role.suituper.SuitupColorACC(ACCPart.LipsColor, ColorConfig.Ins.GetColorDataIndex(ACCPart.LipsColor, colF, role.isMale));
        }
        else if (currentFaceupItem.typeForColor == BodyPart.EyeL || currentFaceupItem.typeForColor == BodyPart.EyeR)
        {
            role.suituper.SetEyeMixColor(colF);
        }
        else if (currentFaceupItem.typeForColor == BodyPart.Hair)
        {
            role.suituper.SetHairMixColor(colF);
        }

    }

    void OnSliderChange()
    {
        if (currentFaceupItem == null || currentFaceupItem.type != FaceupItemType.Slider) return;

        // The 0..1 slider maps to -1..1: 0 gives -1, 0.5 gives 0, and 1 gives 1.
        float value = slider.value * 2 - 1;

        role.suituper.AutoFaceup(currentFaceupItem.option, value);
    }

    float GetCurrentSliderValue()
    {
        // This is the inverse of OnSliderChange's mapping: a stored -0.2 gives (-0.2 + 1) / 2 =
        // 0.4 on the slider.
        return (role.suituper.GetFaceupData(currentFaceupItem.option) + 1f) / 2f;
    }


    IEnumerator UpdateMenuGrid(FaceupMenuData[] menus)
    {
        for (int i = 0; i < menuGrid.transform.childCount; ++i) Destroy(menuGrid.transform.GetChild(i).gameObject);
        // Destroy only takes effect at the end of the frame, so waiting one frame keeps the old
        // buttons out of Reposition's layout.
        yield return null;

        // Basic buttons are created before the configured menu buttons.
        for (int i = 0; i < menuIDs.Length; ++i)
        {
            LoadBasicButton(menuNames[i], menuIDs[i], OnClickBasicMenu);
        }
        for (int i = 0; i < menus.Length; ++i)
        {
            LoadFaceupMenuButton(menus[i], OnClickMenu);
        }
        menuGrid.Reposition();
    }

    IEnumerator UpdateSubMenuGrid(FaceupItemData[] menus)
    {
        for (int i = 0; i < subMenuGrid.transform.childCount; ++i) Destroy(subMenuGrid.transform.GetChild(i).gameObject);
        yield return null;

        for (int i = 0; i < menus.Length; ++i) LoadItemButton(menus[i], OnClickItem);
        subMenuGrid.Reposition();
    }

    /// <summary>
    /// The three loaders each clone the btnModel template, activate it, parent it to the right grid
    /// and link dragging to that grid's scroll view. The click lambda captures id, so each button
    /// reports its own entry, and a null onClick creates no button.
    /// </summary>
    void LoadBasicButton(string name, string id, System.Action<GameObject, string> onClick)
    {
        if (onClick == null) return;

        GameObject btn = GameObject.Instantiate(btnModel);
        btn.name = name;
        btn.SetActive(true);
        btn.SetParentForce(menuGrid.transform);
        btn.GetComponent<UIDragScrollView>().scrollView = menuScrollView;
        btn.GetComponentInChildren<UILabel>().text = name;
        UIEventListener.Get(btn).onClick += (obj) => { onClick(obj, id); };
    }

    void LoadFaceupMenuButton(FaceupMenuData menu, System.Action<GameObject, FaceupMenuData> onClick)
    {
        if (onClick == null) return;

        GameObject btn = GameObject.Instantiate(btnModel);
        btn.name = menu.menuID;
        btn.SetActive(true);
        btn.SetParentForce(menuGrid.transform);
        btn.GetComponent<UIDragScrollView>().scrollView = menuScrollView;
        btn.GetComponentInChildren<UILabel>().text = menu.menuName;
        UIEventListener.Get(btn).onClick += (obj) => { onClick(obj, menu); };
    }

    void LoadItemButton(FaceupItemData item, System.Action<GameObject, FaceupItemData> onClick)
    {
        if (onClick == null) return;

        GameObject btn = GameObject.Instantiate(btnModel);
        btn.name = item.menuName;
        btn.SetActive(true);
        btn.SetParentForce(subMenuGrid.transform);
        btn.GetComponent<UIDragScrollView>().scrollView = subMenuScrollView;
        btn.GetComponentInChildren<UILabel>().text = item.menuName;
        UIEventListener.Get(btn).onClick += (obj) => { onClick(obj, item); };
    }

    void SwitchSubMenuPanel(bool on)
    {
        if (subMenuScrollView.gameObject.activeInHierarchy != on) subMenuScrollView.gameObject.SetActive(on);
        if (subMenuBG.gameObject.activeInHierarchy != on) subMenuBG.SetActive(on);
    }

    void SwitchColorPanel(bool on)
    {
        if (colorContainer.gameObject.activeInHierarchy != on) colorContainer.gameObject.SetActive(on);
    }

    void SwitchSliderPanel(bool on, string name = "")
    {
        // An empty name keeps the previous label, so hiding the slider does not clear its text.
        if (!string.IsNullOrEmpty(name))
        {
            sliderLabel.text = name;
        }

        if (sliderContainer.gameObject.activeInHierarchy != on) sliderContainer.gameObject.SetActive(on);
    }

    void UpdateSelectMenuLabel(UILabel uILabel)
    {
        // The previous label returns to black and the new one turns blue; selecting the same label
        // again does nothing.
        if (lastSelectMenuLabel == uILabel) return;
        if (lastSelectMenuLabel != null) lastSelectMenuLabel.color = Color.black;

        uILabel.color = Color.blue;
        lastSelectMenuLabel = uILabel;
    }

    void UpdateSelectItemLabel(UILabel uILabel)
    {
        if (lastSelectItemLabel == uILabel) return;
        if (lastSelectItemLabel != null) lastSelectItemLabel.color = Color.black;

        uILabel.color = Color.blue;
        lastSelectItemLabel = uILabel;
    }

    void Reset()
    {
        // The role's weight array is zeroed in place and pushed to the renderer; bsDatas and
        // lastBSDatas both end up referencing that same array.
        var weights = role.roleRender.blendShapeWeight;
        for (int i = 0; i < weights.Length; ++i)
        {
            weights[i] = 0;
        }
        role.roleRender.UpdateExpression(weights);
        bsDatas = weights;
        lastBSDatas = weights;
    }

    /// <summary>
    /// Compares the saved base_face_bs with the live weights element by element; a missing saved
    /// array or a different length counts as changed.
    /// </summary>
    bool CheckFaceupDataIfSame()
    {
        float[] old = role.runtimeRoleData.base_face_bs;
        float[] current = role.roleRender.blendShapeWeight;

        if (old == null) return false;
        if (current == null) return true;

        if (old.Length != current.Length) return false;

        for (int i = 0; i < old.Length; ++i)
        {
            if (old[i] != current[i]) return false;
        }

        return true;
    }

    /// <summary>
    /// Saving completes through a callback; the scene only changes on success, and on failure an
    /// error is logged while the panel stays open.
    /// </summary>
    void OnDone()
    {
        InitTimeDebuger.StartWatch_FaceupSave();
        RoleManager.Ins.currentRole.SaveConfig((success) =>
        {
            if (success)
            {
                LoadScene();
            }
            else
            {
                DebugE.LogError("保存捏脸数据失败!");
            }
        });
    }

    void LoadScene()
    {
        InitTimeDebuger.StopWatch_FaceupSave();
        // The role is regenerated from the last init data with mode and tracker overwritten, and
        // only then is this panel removed and MainPanel shown.
        InitRoleData roleData = RoleManager.Ins.GetLastRoleInitData();
        roleData.mode = BSGeneratorMode.ElnoriaFacedrive;
        roleData.trackerType = FaceTrackerType.ElnoriaOfUnity;
        RoleManager.Ins.GenerateRole(roleData);
        UIManager.Ins.RemoveNGUIPanel("FaceupPanel");

        UIManager.Ins.ShowPanel("MainPanel");
    }
}
