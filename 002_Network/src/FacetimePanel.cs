/*
 * Shows a small picture-in-picture view of a role camera in a RawImage. StartFacetime sizes the
 * frame to a quarter of the canvas height and asks the current role's camera for a live render
 * texture of that size. ExitFacetime ends live mode, destroys the texture and removes the panel.
 * The add and remove methods track live roles by roleID, and removing the last one also closes the
 * panel.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;

public class FacetimePanel : MonoBehaviour
{
	public RawImage miniView;
	public RectTransform parentRect;
	Role currentRole;

	Role liveRole;
	Dictionary<string, Role> liveRoles = new Dictionary<string, Role>();
	const int MaxLiveRoleCount = 1;

	public void AddOneLiveRole(Role role, RenderTexture RT)
	{
		// An entry whose Role compares as null is dropped and replaced; an entry that is still
		// alive leaves everything unchanged.
		if (liveRoles.ContainsKey(role.roleID))
		{
			if (liveRoles[role.roleID] != null)
			{
				return;
			}
			else
			{
				liveRoles.Remove(role.roleID);
			}
		}

		if (liveRoles.Count > MaxLiveRoleCount)
		{
			DebugE.LogError("超过最大支持Live数量");
			return;
		}
		liveRoles.Add(role.roleID, role);
		miniView.texture = RT;
	}

	public void RemoveOneLiveRole(Role role)
	{
		if (liveRoles.ContainsKey(role.roleID))
			liveRoles.Remove(role.roleID);
		if (liveRoles.Count == 0)
		{
			UIManager.Ins.RemovePanel("FacetimePanel");
		}

	}


	//进入View模式
	public void StartFacetime(Role currentRole, Role liveRole)
	{
		this.currentRole = currentRole;
		this.liveRole = liveRole;
		
		Vector2 size = UIManager.Ins.mainCanvas.rootRect.sizeDelta;
		
		int Y = (int)(size.y / 4f);
		// With a canvas 1080 high: Y = 270, X = (int)(270 * 0.5859375) = 158, and the position
		// becomes (-79, -135 - 5) = (-79, -140), all in integer math.
		int X = (int)(size.y / 4f * 0.5859375f);   //6:10.25
		parentRect.sizeDelta = new Vector2(X, Y);
		parentRect.anchoredPosition = new Vector2(-X / 2, -Y / 2 - Y / 50);
		
		RenderTexture miniRT = currentRole.roleCamera.StartLiveMode(X, Y);
		
		miniView.texture = miniRT;
	}


	public void ExitFacetime()
	{
		//退出View模式
		if (liveRole != null)
		{
			liveRole.ExitLiveMode();
		}
		if (liveRole != null)
		{
			currentRole.roleCamera.ExitLiveMode();
		}
		try
		{
			Destroy(miniView.mainTexture);
		}
		catch  { }
		miniView.texture = null;

		UIManager.Ins.RemovePanel("FacetimePanel");
	}

	IEnumerator GetStableScreenSize(System.Action<int,int> callback)
	{
		yield return new WaitForSeconds(0.2f);
		if (callback != null)
			callback(Screen.width, Screen.height);
	}
}
