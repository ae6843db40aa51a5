/*
 * Declares an empty MonoBehaviour whose only member is a public parameterless constructor, so
 * attaching it to a GameObject adds no behaviour of its own.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Projectile;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Security.Permissions;
using Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using EntityStates;
using EntityStates.LunarWisp;
using KinematicCharacterController;
using Xenomorph;
using static RoR2.TemporaryOverlayInstance;

public class NormalDebug : MonoBehaviour
{
    public NormalDebug() { }
}
