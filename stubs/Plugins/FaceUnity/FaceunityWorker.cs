// Stand-in for the FaceUnity (Nama) Unity plugin's FaceunityWorker: initialises on the next frame and
// answers each tracking call with the next of the player's face frames (none: no face).
using System;
using System.Collections;
using UnityEngine;

public class FaceunityWorker : MonoBehaviour
{
    /// <summary>One tracker output vector.</summary>
    public class CFaceUnityCoefficientSet
    {
        public float[] m_data;
        public CFaceUnityCoefficientSet(int size) { m_data = new float[size]; }
    }

    public static FaceunityWorker instance;
    public static bool m_plugin_inited;

    public CFaceUnityCoefficientSet[] m_expression_with_tongue = { new CFaceUnityCoefficientSet(56) };
    public CFaceUnityCoefficientSet[] m_rotation = { new CFaceUnityCoefficientSet(4) };
    public CFaceUnityCoefficientSet[] m_translation = { new CFaceUnityCoefficientSet(3) };
    public CFaceUnityCoefficientSet[] m_pupil_pos = { new CFaceUnityCoefficientSet(2) };

    public void Init()
    {
        instance = this;
        StartCoroutine(InitDone());
    }

    IEnumerator InitDone()
    {
        yield return null;
        m_plugin_inited = true;
    }

    /// <summary>The face frames the player reads with --face (layout as the host's: face count, 56
    /// expressions, rotation x y z w, translation x y z, pupils x y); null or empty: no face.</summary>
    public static float[][] faceFrames;
    static int nextFrame;
    static float[] frame;

    /// <summary>Tracks the camera image: takes the next face frame, repeating at the end; returns its face count.</summary>
    public static int fuTrackFaceWithTongue(int maxFaces, IntPtr imageData, int width, int height)
    {
        frame = faceFrames == null || faceFrames.Length == 0 ? null : faceFrames[nextFrame++ % faceFrames.Length];
        return fuIsTracking();
    }

    public static int fuIsTracking() { return frame == null ? 0 : (int)frame[0]; }

    /// <summary>Copies the tracked frame's results into the buffers; with no face they stay as they were.</summary>
    public void CallPluginExpressionLoop()
    {
        if (frame == null) return;
        Array.Copy(frame, 1, m_expression_with_tongue[0].m_data, 0, 56);
        Array.Copy(frame, 57, m_rotation[0].m_data, 0, 4);
        Array.Copy(frame, 61, m_translation[0].m_data, 0, 3);
        Array.Copy(frame, 64, m_pupil_pos[0].m_data, 0, 2);
    }
}
