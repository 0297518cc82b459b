/*
 * Creates one room object per role ID from a prefab and stacks the rooms vertically so they do not
 * overlap. Each room takes the smallest free positive slot number and sits at y = 3000 times that
 * slot. RemoveRoom destroys the object and frees its slot so later rooms can reuse it. Lookups are
 * by role ID through AddRoom, which returns an existing room instead of making a second, and
 * through GetRoom.
 */
using UnityEngine;
using System.Collections.Generic;
//
//RoomManager
//管理房间的生命周期，添加，删除
//

public class RoomManager
{
    private static volatile RoomManager _instance;

    private static readonly object obj = new object();


    /// <summary>
    /// Room per role ID, paired with roomePlaceHolder, which maps each occupied slot number back to
    /// its role ID.
    /// </summary>
    private Dictionary<string, RoomController> roomes = new Dictionary<string, RoomController>();
    private Dictionary<int, string> roomePlaceHolder = new Dictionary<int, string>();

    const string room_prefab_path = "Prefabs/room/room";

    private RoomManager()
    {
    }

    public static RoomManager Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new RoomManager();
                    }
                }
            }
            return _instance;
        }
    }

    public void RemoveRoom(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return;
        }

        foreach (var kv in roomes)
        {
            // The loop breaks right after Remove, since going on with the foreach after changing
            // the dictionary would throw.
            if (kv.Key == roleID)
            {

                Object.Destroy(kv.Value.gameObject);
                roomes.Remove(kv.Key);
                break;
            }
        }

        foreach (var kv in roomePlaceHolder)
        {
            if (kv.Value == roleID)
            {
                roomePlaceHolder.Remove(kv.Key);
                break;
            }
        }
    }

    public RoomController AddRoom(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return null;
        }

        if (roomes.ContainsKey(roleID))
        {
            return roomes[roleID];
        }

        var newObj = UnityE.LoadGameObjectPrefab(room_prefab_path,roleID + "_room");

        // Picks the lowest unused slot from 1 upward: with slots 1 and 3 taken, the new room gets
        // slot 2 and is placed at y = 6000.
        int placeHolder = 1;
        //找到空闲的占位
        while (roomePlaceHolder.ContainsKey(placeHolder))
        {
            placeHolder++;
        }

        //占位

        newObj.transform.localPosition = new Vector3(0, 3000 * placeHolder, 0);

        var newRoom = newObj.GetComponent<RoomController>();
        roomePlaceHolder.Add(placeHolder, roleID);
        roomes.Add(roleID, newRoom);

        return newRoom;
    }

    public RoomController GetRoom(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return null;
        }

        if (roomes.ContainsKey(roleID))
        {
            return roomes[roleID];
        }
        return null;
    }
}
