/*
 * Serializable pairing of a body part with an integer type value.
 */
using System;
using UnityEngine;

[Serializable]
public class OneExclusedPart
{
    public BodyPart bodyPart;
    public int type;
}
