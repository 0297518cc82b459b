/*
 * Serializable data for the face-editing menu asset. The asset holds menus, each menu holds items,
 * and each item pairs an option with bsIDs strings, an item type, a body part for colour and a
 * camera look direction.
 */
using System;
using UnityEngine;

/// <summary>
/// 捏脸菜单编辑的数据部分资产
/// </summary>
[Serializable]
public class FaceupMenuAsset : ScriptableObject
{
    public FaceupMenuData[] menus;
}

[Serializable]
public class FaceupMenuData
{
    public string menuName;
    public string menuID;
    public FaceupItemData[] items;
}

[Serializable]
public class FaceupItemData
{
    /// <summary>
    /// The menu name is stored on each item as well as on its parent menu.
    /// </summary>
    public string menuName;
    public string optionName;
    public string[] bsIDs;
    public FaceupOption option;
    public FaceupItemType type;
    public BodyPart typeForColor;
    public RoleCameraLookDirection direction;
}
