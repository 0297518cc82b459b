/*
 * Defines the suit-editing menu asset, which holds one role menu and one camera menu. Each menu
 * class derives from OneMenuData, and its constructor only sets menuID to a string equal to its
 * own class name.
 */
using System;
using UnityEngine;

/// <summary>
/// 捏装菜单编辑的数据部分资产
/// </summary>
[Serializable]
public class SuitupMenuAsset : ScriptableObject
{
    public RoleOPMenuData roleOPMenu;
    public CameraOPMenuData cameraOPMenu;
}

[Serializable]
public class RoleOPMenuData : OneMenuData
{
    public RoleOPMenuData()
    {
        this.menuID = "RoleOPMenuData";
    }
}

[Serializable]
public class CameraOPMenuData : OneMenuData
{
    public CameraOPMenuData()
    {
        this.menuID = "CameraOPMenuData";
    }
}

[Serializable]
public class CreatePetMenuData : OneMenuData
{
    public CreatePetMenuData()
    {
        this.menuID = "CreatePetMenuData";
    }
}

[Serializable]
public class AnimMenuData : OneMenuData
{
    public AnimMenuData()
    {
        this.menuID = "AnimMenuData";
    }
}

[Serializable]
public class ACCMenuData : OneMenuData
{
    public ACCMenuData()
    {
        this.menuID = "ACCMenuData";
    }
}

[Serializable]
public class TPTMenuData : OneMenuData
{
    public TPTMenuData()
    {
        this.menuID = "TPTMenuData";
    }
}

[Serializable]
public class OneMenuData
{
    /// <summary>
    /// menuID is an auto-property, which Unity's serializer does not save. Its value comes only
    /// from the subclass constructor, and a plain OneMenuData leaves it null.
    /// </summary>
    public string menuID { get; set; }
    public string menuName;
    public OneMenuItemData[] items;
}
