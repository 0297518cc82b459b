/*
 * Shows a pet in the room. Pets are kept in a name-keyed table and loaded asynchronously from a
 * local asset bundle. Each loaded pet is cloned under this transform at the room's start point,
 * and the newest one becomes the current pet. InitData must run first: later calls use the room
 * controller, and it hooks room activation, which reactivates the current pet or removes all pets.
 * The shadow drawer is refreshed after pets are added, hidden or removed.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using BraneRex;

public class PetController : MonoBehaviour
{
	/// <summary>
	/// RemoveAllPets swaps in a new instance rather than clearing this one, so a pending load can
	/// tell it is stale.
	/// </summary>
	private Dictionary<string, PetBase> pets = new Dictionary<string, PetBase>();
	private PetBase currentPet;
	public RoomPathFinder pathFinder
	{
		get
		{
			if (roomer != null)
			{
				return roomer.pathFinder;
			}

			return null;
		}
	}
	public RoomController roomer { get; private set; }

	#region init
	public void InitData(RoomController _roomer)
	{
		roomer = _roomer;
		// The check keeps repeated InitData calls from subscribing the handler more than once.
		if (!roomer.onRoomActive.HasDelegate(OnRoomActive))
		{
			roomer.onRoomActive += OnRoomActive;
		}
	}

	public void StartPetWalk(Vector3 pos)
	{
		foreach (KeyValuePair<string, PetBase> item in pets)
		{
			item.Value.StartWalkToPos(pos);
		}
	}
	#endregion

	public void ActivePets()
	{
		// Only the current pet is reactivated; any other entries stay hidden.
		if (currentPet != null)
		{
			currentPet.gameObject.SetActive(true);
		}
	}

	public void DisactivePets()
	{
		foreach (KeyValuePair<string, PetBase> item in pets)
		{
			item.Value.gameObject.SetActive(false);
		}
		roomer.shadowDrawer.UpdateDrawer();
	}

	public void ApplyPet(PetType petType, int petID, Action<bool> callback = null)
	{
		// Clearing first means a load still pending from an earlier call finds a different table
		// and reports false.
		RemoveAllPets();
		var data = new PetData(petType.convertToString(), petType, petID);
		InitOnePet(data, transform, roomer.petStartPoint, callback);
	}

	private void InitOnePet(PetData petData, Transform parentTrans, Vector3 localPosition,
		Action<bool> callback = null)
	{
		if (petData == null || parentTrans == null)
		{
			callback?.Invoke(false);
			return;
		}
		
		// A pet already in the table is reparented and repositioned without loading again.
		if (pets.ContainsKey(petData.name))
		{
			pets[petData.name].gameObject.SetParentForce(parentTrans);
			pets[petData.name].transform.localPosition = localPosition;
			callback?.Invoke(true);
		}
		else
		{ 
			// Capture the table as it was at request time.
			var table = pets;
			AssetsManager.Ins.LoadPetFromLocalAB(petData.type, petData.petID, (obj) =>
			{ 
				if (obj == null)
				{
					DebugE.LogError("加载宠物为空：" + petData.name);
					callback?.Invoke(false);
					return;
				}
				// RemoveAllPets ran while this load was waiting, so the result is dropped.
				if (table != pets)
				{
					callback?.Invoke(false);
					return;
				}
				// 防止等待过程中重复添加
				if (pets.ContainsKey(petData.name))
				{
					DebugE.Log("加载宠物已存在：" + petData.name);
					callback?.Invoke(true);
					Destroy(obj);
					return;
				}
				obj = obj.ClonePrefab(null);
				LayerE.SetLayer(obj.transform, 14);
				obj.name = petData.name;
				obj.transform.gameObject.SetParentForce(parentTrans);
				obj.transform.localPosition = localPosition;
				var petBase = obj.GetComponent<PetBase>();
				petBase.Init(this, petData.type, petData.petID);
				pets.Add(petData.name, petBase);
				// The newest loaded pet becomes the one ActivePets shows.
				currentPet = petBase;
				petBase.LookCamera();
				callback?.Invoke(true);
				roomer.shadowDrawer.UpdateDrawer();
			});
		}
	}

	public void RemoveAllPets()
	{
		foreach (KeyValuePair<string, PetBase> item in pets)
		{
			Destroy(item.Value.gameObject);
		}

		pets = new Dictionary<string, PetBase>();
		currentPet = null;
		roomer.shadowDrawer.UpdateDrawer();
	}

	void OnRoomActive(bool active)
	{
		if(active)
			ActivePets();
		else
			RemoveAllPets();
	}

	//========个人debug用========//
	public void DebugPet(PetType type)
	{
		foreach (KeyValuePair<string, PetBase> item in pets)
		{
			Destroy(item.Value.gameObject);
		}

		// Unlike RemoveAllPets, this keeps currentPet and skips the shadow refresh; petID is left
		// at its default.
		pets = new Dictionary<string, PetBase>();
		var typeName = type.convertToString();
		InitOnePet(new PetData(){name = typeName, type = type}, transform, roomer.petStartPoint, (suc) =>{
			if (!suc)
			{
				DebugE.LogError("加载宠物为空：" + typeName);
			}
		});
	}
}
