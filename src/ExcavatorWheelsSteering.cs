/*
 * Writes steering angles to two sides of wheel joints. SelectSteerDirection picks a value for each
 * side from the input and flags, and TrackSide writes it into a LockController on every front and
 * back joint.
 */
using System;
using AGXUnity;
using UnityEngine;

[Serializable]
public class TrackSide
{
    public Constraint[] frontJoints;
    public Constraint[] backJoints;

    public void SetSteer(float value, bool isSteering)
    {
        // When not steering, the front joints get the opposite sign to the back ones: a value of
        // 0.5 gives front −0.5 and back 0.5.
        float frontSetValue = isSteering ? value : -value;
        float backSetValue = value;
        
        foreach (var joint in frontJoints)
        {
            // Index 1 needs each joint to carry at least two LockController components.
            joint.GetComponents<LockController>()[1].Position = frontSetValue;
        }

        foreach (var joint in backJoints)
        {
            joint.GetComponents<LockController>()[1].Position = backSetValue;
        }
    }

    public void ResetSteer()
    {
        SetSteer(0, false);
    }
    
}

public class ExcavatorWheelsSteering : MonoBehaviour
{
    public TrackSide leftSide;
    public TrackSide rightSide;
    
    public void SelectSteerDirection(float sidewaysInput, bool isSteering, bool bothActive)
    {
        if(sidewaysInput != 0)
        {
            // When not steering, only whether the input is nonzero matters. Left gets 1 if
            // bothActive and 0.5 otherwise, and right gets the negated value.
            leftSide.SetSteer(isSteering ? -sidewaysInput  : bothActive ? 1  :  0.5f, isSteering);
            rightSide.SetSteer(isSteering ? -sidewaysInput : bothActive ? -1 : -0.5f, isSteering);
        }
        else
        {
            leftSide.ResetSteer();
            rightSide.ResetSteer();
        }
    }
}
