/*
 * Base MonoBehaviour for views that send NGUI clicks on their listed colliders to a single virtual
 * handler; a subclass calls RegistButton and overrides OnClickBtn, which receives the clicked
 * object.
 */
using UnityEngine;
using DG.Tweening;

/// <summary>
/// View 和 controller的区别在于，view渲染接口，controller逻辑接口，逻辑
/// </summary>
public class ViewBasic : MonoBehaviour
{
    public BoxCollider[] colliders;

    public string menuName = "";

    /// <summary>
    /// 初始化
    /// </summary>
    public ViewBasic()
    {
    }

    public ViewBasic(string menuName)
    {
        this.menuName = menuName;
    }

    /// <summary>
    /// 注册button的一些回调
    /// </summary>
    protected void RegistButton()
    {
        if (this.colliders == null)
        {
            return;
        }

        for (int i = 0; i < this.colliders.Length; i++)
        {
            // Subscribes with +=, so calling RegistButton twice adds the handler twice and each
            // click then runs it twice.
            UIEventListener.Get(this.colliders[i].gameObject).onClick += this.OnClickBtn;
        }
    }

    /// <summary>
    /// 按钮的回调方法
    /// </summary>
    /// <param name="btnObj">点击的按钮</param>
    protected virtual void OnClickBtn(GameObject btnObj)
    {
    }
}
