/*
 * Turns touch or mouse input into orbit, pan and zoom of the Camera on the same GameObject. Each
 * frame Update reads the input, keeps the last pointer positions in m_vPreInputPos and passes the
 * deltas to Rotate, Move or Zoom, which write straight to the camera transform. DISTANCE sets both
 * the orbit radius and the wheel zoom step.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

class CameraOperate : MonoBehaviour
{
    public int DISTANCE = 300;
    /// <summary>
    /// Last seen position for each finger, with touch positions scaled by 0.1. (-1,-1) marks a
    /// finger that has no usable previous position, and Update detects this by a negative x.
    /// </summary>
    private Vector2[] m_vPreInputPos = new Vector2[2];
    Camera m_Camera;
    void Start()
    {
        m_vPreInputPos[0].Set(-1, -1);
        m_vPreInputPos[1].Set(-1, -1);
        m_Camera = gameObject.GetComponent<Camera>();
    }


    void Update()
    {
        int touCHCount = 0;
        int fingorId = 0;
        if (Input.touchSupported)//touch
        {
            if (Input.touchCount == 0)
            {
                return;
            }
            Touch touch = Input.GetTouch(0);
            fingorId = touch.fingerId;
            if(EventSystem.current.IsPointerOverGameObject(fingorId))
            {
                return;
            }
            touCHCount = System.Math.Min(Input.touchCount, 2);
            for (int i = 0; i < touCHCount; i++)
            {
                Touch t = Input.GetTouch(i);
                if (t.phase == TouchPhase.Began)
                {
                    m_vPreInputPos[i] = t.position * 0.1f;
                }
                else if (t.phase == TouchPhase.Ended)
                {
                    m_vPreInputPos[i].Set(-1, -1);
                }
            }
            // The camera does not change until the first finger has a recorded position, so a
            // frame where it ended, or where no Began was seen, is ignored.
            if (m_vPreInputPos[0].x < 0)
                return;

            if (touCHCount == 1)
            {
                Touch t = Input.GetTouch(0);
                Vector3 currPos = t.position * 0.1f;
                float xDelta = currPos.x - m_vPreInputPos[0].x;
                m_vPreInputPos[0] = currPos;
                // Example: the finger moves from x=500 to x=520 pixels, which scales to 50 and 52.
                // xDelta is then 2, and the camera orbits 4 degrees about world Y. Vertical drag
                // is not used with one finger.
                Rotate(xDelta * 2.0f, 0.0f);
            }
            else
            {
                Touch t = Input.GetTouch(0);
                Vector3 currPos1 = t.position * 0.1f;
                t = Input.GetTouch(1);
                Vector3 currPos2 = t.position * 0.1f;
                float x1 = currPos1.x - m_vPreInputPos[0].x;
                float y1 = m_vPreInputPos[0].y - currPos1.y;
                float x2 = currPos2.x - m_vPreInputPos[1].x;
                float y2 = m_vPreInputPos[1].y - currPos2.y;
                // Zooms only when both fingers had a previous position and their movement vectors
                // point apart or across each other (dot product at most zero), as in a pinch. Both
                // y differences are flipped the same way, so the sign of the dot product does not
                // change.
                if (m_vPreInputPos[1].x >= 0 && x1 * x2 + y1 * y2 <= 0)
                {
                    Vector3 v1 = currPos2 - currPos1;
                    float len1 = v1.magnitude;
                    Vector2 v2 = m_vPreInputPos[1] - m_vPreInputPos[0];
                    float len2 = v2.magnitude;
                    float xD1 = len1 - len2;

                    // Example: the scaled gap between the fingers grows from 20 to 24, so xD1 is 4
                    // and the camera moves 20 units forward. A shrinking gap moves it back.
                    Zoom(xD1 * 5.0f);
                }
                m_vPreInputPos[0] = currPos1;
                m_vPreInputPos[1] = currPos2;
            }
        }
        else
        {
            // Over UI the position is still stored, so the first frame off the UI gives a small
            // delta instead of a jump.
            if (EventSystem.current.IsPointerOverGameObject())
            {
                m_vPreInputPos[0].Set(Input.mousePosition.x, Input.mousePosition.y);
                return;
            }
            Vector3 currPos = Input.mousePosition;
            float xDelta = (currPos.x - m_vPreInputPos[0].x);
            float yDelta = (currPos.y - m_vPreInputPos[0].y);

            if (Input.GetMouseButton(1))
            {
                Rotate(xDelta, yDelta);
            }
            else if (Input.GetMouseButton(2))
            {
                Move(xDelta, yDelta);
            }
            else
            {
                // With no button held, the wheel zooms. One scroll notch (y=1) with DISTANCE 300
                // moves the camera 3 units forward.
                Zoom(Input.mouseScrollDelta.y * DISTANCE * 0.01f);
            }
            m_vPreInputPos[0].Set(currPos.x, currPos.y);
        }
    }


    void Rotate(float xDelta, float yDelta)
    {
        if (xDelta == 0.0 && yDelta == 0.0)
            return;
        Vector3 axis = new Vector3(0.0f, 1.0f, 0.0f);
        Quaternion pitch = Quaternion.AngleAxis(xDelta, axis);
        Vector3 up = m_Camera.transform.up;
        Vector3 forward = m_Camera.transform.forward;
        // The pivot is the point DISTANCE ahead of the camera. After both rotations the camera is
        // placed DISTANCE back from it along the new forward, so it orbits the pivot instead of
        // turning in place.
        Vector3 pos = m_Camera.transform.position + forward * DISTANCE;

        forward = pitch * forward;
        up = pitch * up;
        Vector3 right = Vector3.Cross(forward, up);

        Quaternion roll = Quaternion.AngleAxis(-yDelta, right);
        forward = roll * forward;
        up = roll * up;

        m_Camera.transform.up = up;
        m_Camera.transform.forward = forward;
        m_Camera.transform.position = pos - forward * DISTANCE;
    }

    void Move(float xDelta, float yDelta)
    {
        if (xDelta == 0.0 && yDelta == 0.0)
            return;
        Vector3 up = m_Camera.transform.up;
        // Cross(forward, up) points to the camera's left in Unity's left-handed space. A positive
        // xDelta therefore moves the camera left, and a positive yDelta moves it up, using raw
        // mouse pixels as world units.
        Vector3 right = Vector3.Cross(m_Camera.transform.forward, up);
        Vector3 xVec = up;
        xVec.Normalize();
        right.Normalize();

        m_Camera.transform.position += xVec * yDelta;
        m_Camera.transform.position += right * xDelta;
    }


    void Zoom(float fDelta)
    {
        if (fDelta == 0.0)
            return;
        Vector3 forward = m_Camera.transform.forward;
        m_Camera.transform.position += forward * fDelta;
    }

}
