// Stand-in for the FaceUnity (Nama) Unity plugin's FaceunityWorker: initialises on the next frame and
// tracks no face (fuIsTracking 0); the result buffers stay zero.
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

    /// <summary>Tracks the camera image; returns the number of faces (none here).</summary>
    public static int fuTrackFaceWithTongue(int maxFaces, IntPtr imageData, int width, int height) { return 0; }

    public static int fuIsTracking() { return 0; }

    /// <summary>Copies the tracker's results into the buffers; with no face they stay zero.</summary>
    public void CallPluginExpressionLoop() { }
}
