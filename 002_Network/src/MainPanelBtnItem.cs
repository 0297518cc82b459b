/*
 * Sets the text of a main-panel button's label.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainPanelBtnItem : MonoBehaviour
{

	public Text text;

    public void SetText( string content )
    {
		text.text = content;
	}
}
