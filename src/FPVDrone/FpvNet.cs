/*
 * Sends a local drone's state, end and explosion to all peers over the game's routed RPCs. On the
 * receiving side, each sender's messages drive that sender's DroneProxy. Register must run on a
 * ZRoutedRpc before the handlers can receive anything.
 */
using UnityEngine;

namespace FPVDrone
{
    // Shares a flying drone's state and its blast with the other players; they
    // see the drone, not the camera or the video.
    static class FpvNet
    {
        const string RpcState = "FPV_State";
        const string RpcEnd = "FPV_End";
        const string RpcBoom = "FPV_Boom";

        /// <summary>
        /// Earliest time the next state packet may go out.
        /// </summary>
        static float _nextSend;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcState, OnState);
            rpc.Register(RpcEnd, OnEnd);
            rpc.Register<Vector3>(RpcBoom, OnBoom);
        }

        /// <summary>
        /// Needs a routed RPC, a ZNet and at least one peer. With no peers, state and end messages
        /// are not sent.
        /// </summary>
        static bool Online => ZRoutedRpc.instance != null && ZNet.instance && ZNet.instance.GetPeers().Count > 0;

        internal static void SendState(DroneFlight f)
        {
            if (!Online || Time.time < _nextSend) return;
            // At most 15 packets per second, about 67 ms apart.
            _nextSend = Time.time + 1f / 15f;
            var pkg = new ZPackage();
            pkg.Write(f.transform.position);
            pkg.Write(f.transform.rotation);
            pkg.Write(f.Body.linearVelocity);
            // A throttle of -1 marks a drone with no link or an empty battery.
            pkg.Write(f.Linked && f.Battery > 0f ? f.Throttle : -1f);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcState, pkg);
        }

        internal static void SendEnd()
        {
            if (Online) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEnd);
        }

        internal static void SendBoom(Vector3 pos)
        {
            // The blast is sent whenever routed RPC exists, even without peers. OnBoom then also
            // plays it for the sender. Without RPC it is only drawn locally.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcBoom, pos);
            else
                FpvExplosion.Visual(pos);
        }

        static bool IsSelf(long sender) => sender == ZNet.GetUID();

        static void OnState(long sender, ZPackage pkg)
        {
            if (IsSelf(sender)) return;
            // Fields are read in the same order SendState writes them.
            var pos = pkg.ReadVector3();
            var rot = pkg.ReadQuaternion();
            var vel = pkg.ReadVector3();
            float thr = pkg.ReadSingle();
            DroneProxy.Get(sender).Feed(pos, rot, vel, thr);
        }

        static void OnEnd(long sender)
        {
            if (!IsSelf(sender)) DroneProxy.Remove(sender);
        }

        static void OnBoom(long sender, Vector3 pos)
        {
            // The sender's own blast still plays its visual. Only other senders' proxies are
            // removed.
            if (!IsSelf(sender)) DroneProxy.Remove(sender);
            FpvExplosion.Visual(pos);
        }
    }
}
