using System;

/// <summary>
/// 菜单项
/// </summary>
[Serializable]
public class OneMenuItemData
{
    /// <summary>
    /// 信息标题
    /// </summary>
    public string menuName;
    /// <summary>
    /// 信息ID
    /// </summary>
    public string menuID;
    /// <summary>
    /// 菜单的类型
    /// </summary>
    public Enum menuType;
    /// <summary>
    /// 获得类型
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T GetItemType<T>() where T : Enum
    {
        // The object cast allows the generic Enum cast; it throws InvalidCastException if menuType
        // is not a T.
        return (T)(object)menuType;
    }
}
