/*
 * Registers the mod's routed RPCs after ZNet wakes, whenever a routed RPC instance exists.
 */
using HarmonyLib;
using UnityEngine;

namespace FPVDrone
{
    [HarmonyPatch]
    internal static class NetPatches
    {
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        private static void ZNetAwake()
        {
            if (ZRoutedRpc.instance != null) FpvNet.Register(ZRoutedRpc.instance);
        }
    }
}
