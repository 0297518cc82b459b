/*
 * Serializable holder for an array of OnePropsData entries.
 */
using System;

[Serializable]
public class PropsData
{
	public OnePropsData[] datas;

    /// <summary>
    /// Leaves datas null until something assigns it.
    /// </summary>
    public PropsData()
    {
    }

}
