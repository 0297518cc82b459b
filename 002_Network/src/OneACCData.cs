/*
 * Holds one accessory as an ACCPart paired with an integer ID.
 */
using UnityEngine;
/// <summary>
/// 单个饰品的数据
/// </summary>
public class OneACCData
{
    public ACCPart type;
    public int ID;
    public OneACCData(ACCPart type, int ID)
    {
        this.type = type;
        this.ID = ID;
    }
}
