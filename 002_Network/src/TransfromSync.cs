/*
 * Each frame, copies another transform's world position and rotation onto this object while
 * enableSync is true and syncTrans is assigned.
 */
using UnityEngine;


public class TransfromSync : MonoBehaviour
{
    public bool enableSync = true;
    public Transform syncTrans;

    void Update()
    {
        if (!enableSync || syncTrans == null)
            return;

        if (this.transform.position != syncTrans.position)
        {
            this.transform.position = syncTrans.position;
        }
        if (this.transform.rotation != syncTrans.rotation)
        {
            this.transform.rotation = syncTrans.rotation;
        }
    }
}
