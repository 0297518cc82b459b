/*
 * Three debug buttons that play the assigned clip for its full length through MusicManager. The
 * first leaves startDelyTime unset; the others set it to 1 and 2.
 */
using UnityEngine;

public class PlaySound_debug : MonoBehaviour
{
	public AudioClip audioClip;

	public void OnGUI()
	{
		GUI.skin = GameMain.Ins.guiSKin;
		if (GUILayout.Button("Play Sound(0)"))
		{
			var source = MusicManager.Ins.PlaySound(audioClip, audioClip.length, false);
		}
		if (GUILayout.Button("Play Sound(1)"))
		{
			var source = MusicManager.Ins.PlaySound(audioClip, audioClip.length, false);
			source.startDelyTime = 1;
		}
		if (GUILayout.Button("Play Sound(2)"))
		{
			var source = MusicManager.Ins.PlaySound(audioClip, audioClip.length, false);
			source.startDelyTime = 2;
		}
	}
}
