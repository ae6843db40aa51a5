/*
 * Supplies an override camera view that follows this object's rotation and sits one unit above and
 * five units behind it, with look, control and the HUD all left enabled. LeaveWall hands each
 * camera rig that targets this object back to its normal camera, easing over cameraLerpTime
 * seconds, and then deactivates the object.
 */
using static RoR2.CameraRigController;
using UnityEngine;
using RoR2;

public class ClimbCamera : MonoBehaviour, ICameraStateProvider
{
    public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
    {
        cameraState.rotation = gameObject.transform.rotation;
        cameraState.position = gameObject.transform.position + gameObject.transform.up * 1f + gameObject.transform.forward * -5f;
    }
    public bool IsUserLookAllowed(CameraRigController cameraRigController)
    {
        return true;
    }
    public bool IsUserControlAllowed(CameraRigController cameraRigController)
    {
        return true;
    }
    public bool IsHudAllowed(CameraRigController cameraRigController)
    {
        return true;
    }
    public float cameraLerpTime = 1f;

    public void LeaveWall()
    {
        foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
        {
            if (rig.target == gameObject)
            {
                // The override is first re-applied at once and then cleared with a blend of
                // cameraLerpTime, so the rig eases back from this view.
                rig.SetOverrideCam(this, 0f);
                rig.SetOverrideCam(null, cameraLerpTime);
            }
        }

        gameObject.SetActive(false);
    }
}
