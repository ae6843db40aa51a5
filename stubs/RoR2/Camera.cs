// Stand-in for the game's camera: rigs that follow a target from its camera parameters and take an
// override camera state provider, and the body's camera parameters with their override requests.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;

        public GameObject target;
        public CameraState currentCameraState;
        public ICameraStateProvider overrideCam { get; private set; }
        // How far the view has blended toward the override (1 while it holds, falling to 0 as it lets go).
        public float overrideBlend { get; private set; }
        private float blendSpeed;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            if (newOverrideCam != null)
            {
                overrideCam = newOverrideCam;
                blendSpeed = lerpDuration > 0f ? 1f / lerpDuration : float.PositiveInfinity;
                if (float.IsPositiveInfinity(blendSpeed)) overrideBlend = 1f;
            }
            else
            {
                blendSpeed = lerpDuration > 0f ? -1f / lerpDuration : float.NegativeInfinity;
                if (float.IsNegativeInfinity(blendSpeed)) { overrideBlend = 0f; overrideCam = null; }
            }
        }

        private void Update()
        {
            var own = new CameraState { rotation = Quaternion.identity, fov = 60f };
            if (target)
            {
                own.rotation = Quaternion.LookRotation(target.transform.forward);
                // The view sits at the target's camera params' ideal place from its pivot.
                var targetParams = target.GetComponent<CameraTargetParams>();
                if (targetParams && targetParams.cameraParams)
                {
                    var pivot = targetParams.cameraPivotTransform ? targetParams.cameraPivotTransform.position : target.transform.position;
                    own.position = pivot + own.rotation * targetParams.currentCameraParamsData.idealLocalCameraPos.value;
                }
                else own.position = target.transform.position + Vector3.up * 2f - target.transform.forward * 6f;
            }
            if (overrideCam != null && !float.IsInfinity(blendSpeed)) overrideBlend = Mathf.Clamp01(overrideBlend + blendSpeed * Time.deltaTime);
            if (overrideCam != null && overrideBlend <= 0f && blendSpeed < 0f) overrideCam = null;
            // Only position and rotation blend toward the override here, and its fov is dropped;
            // the provider's IsUserLookAllowed, IsUserControlAllowed and IsHudAllowed answers are
            // never asked, though the game's rig reads them.
            if (overrideCam != null)
            {
                var over = own;
                overrideCam.GetCameraState(this, ref over);
                own.position = Vector3.Lerp(own.position, over.position, overrideBlend);
                own.rotation = Quaternion.Slerp(own.rotation, over.rotation, overrideBlend);
            }
            currentCameraState = own;
        }
    }

    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
        public BlendableVector3(Vector3 value) { this.value = value; alpha = 1f; }
    }

    public struct BlendableFloat
    {
        public float value;
        public float alpha;
    }

    public struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch, maxPitch, wallCushion, pivotVerticalOffset, fov;
        public BlendableVector3 idealLocalCameraPos;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;

        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public struct CameraParamsOverrideHandle
        {
            internal object target;
            public bool isValid => target != null;
        }

        private readonly List<(object key, CameraParamsOverrideRequest request)> overrides = new List<(object, CameraParamsOverrideRequest)>();

        // The highest-priority override's data, else the body's own params.
        public CharacterCameraParamsData currentCameraParamsData =>
            overrides.Count > 0 ? overrides.OrderBy(o => o.request.priority).Last().request.cameraParamsData : cameraParams ? cameraParams.data : default;

        /// <summary>
        /// This stub ignores transitionDuration, so the override takes effect in full at once,
        /// where the game blends it in over that time.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var key = new object();
            overrides.Add((key, request));
            return new CameraParamsOverrideHandle { target = key };
        }

        /// <summary>
        /// The override is dropped at once here, with no blend out over transitionDuration as in
        /// the game.
        /// </summary>
        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            overrides.RemoveAll(o => o.key == handle.target);
            return default;
        }
    }
}
