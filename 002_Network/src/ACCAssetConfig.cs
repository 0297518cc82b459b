/*
 * Builds accessory menus by scanning downloaded .u3d files on disk, one menu per accessory part.
 * GetACCMenuDatas walks the mesh parts and then the texture parts, calling GetACCMenuData for
 * each. GetACCMenuData lists that part's folder, turns file names into accessory IDs and returns
 * them as sorted items. The class is a lazily created singleton reached through Ins.
 */
using BraneRex;
using BraneRex.IO;
using System.Collections.Generic;
using UnityEngine;

public class ACCAssetConfig
{
    private ACCAssetConfig() { }
    private static volatile ACCAssetConfig _instance;
    public static ACCAssetConfig Ins
    {
        get
        {
            // Double-checked locking: the inner test stops two threads that both passed the outer
            // test from each creating an instance.
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new ACCAssetConfig();
                    }
                }
            }

            return _instance;
        }
    }
    private static readonly object obj = new object();
    private const string assetConfigPath = "Asset/SuitupMenuAsset";
    public SuitupMenuAsset baseConfig { get; private set; }
    public List<ACCMenuData> GetACCMenuDatas()
    {
        List<ACCMenuData> list = new List<ACCMenuData>();
        for (int i = 0; i < ACCPartE.MESH_ACCS.Length; i++)
        {
            ACCMenuData menuData = GetACCMenuData(ACCPartE.MESH_ACCS[i]);
            // Parts whose folder lookup yields null get no menu at all.
            if (menuData == null)
            {
                continue;
            }
            list.Add(menuData);
        }
        for (int i = 0; i < ACCPartE.TEXTURE_ACCS.Length; i++)
        {
            ACCMenuData menuData = GetACCMenuData(ACCPartE.TEXTURE_ACCS[i]);
            if (menuData == null)
            {
                continue;
            }
            list.Add(menuData);
        }
        return list;
    }
    public ACCMenuData GetACCMenuData(ACCPart type)
    {
        // The folder name is the part's string form in lower case.
        List<string> accIDs = FileExpansion.GetAllFilesBySuffix($"{ApplicationE.persistentDataPath}/U3D/Resources/{type.convertToString().ToLower()}/", new string[] { ".u3d" });
        if (accIDs == null)
        {
            return null;
        }

        ACCMenuData menuData = new ACCMenuData();
        menuData.menuName = type.convertToString();
        menuData.menuID = "acc_menu";

        List<OneMenuItemData> menuItemDatas = new List<OneMenuItemData>();
        for (int i = 0; i < accIDs.Count; i++)
        {
            string accName = FileExpansion.GetFileNameWithoutExtension(accIDs[i]);
            int accID = -1;
            // Files whose names do not map to an accessory ID are skipped.
            if (ACCPartE.GetACCIDByName(accName, out accID))
            {
                OneMenuItemData itemData = new OneMenuItemData();
                itemData.menuName = accID.ToString();
                itemData.menuType = type;
                itemData.menuID = accID.ToString();
                menuItemDatas.Add(itemData);
            }
        }
        // Sorts numerically by ID, so IDs 10, 2 and 33 come out as 2, 10, 33 rather than in string
        // order.
        menuItemDatas.Sort((OneMenuItemData x, OneMenuItemData y) => { return int.Parse(x.menuID) - int.Parse(y.menuID); });
        menuData.items = menuItemDatas.ToArray();
        return menuData;
    }
}
