using UnityEngine;

namespace FPVDrone
{
    /// <summary>Body pose of the pilot while flying.</summary>
    internal enum PilotStance { Stand, Crouch }

    /// <summary>
    /// Puts the pilot in the configured stance and a copy of the remote in front of the chest while
    /// linked, and takes both back when the link ends.
    /// </summary>
    internal static class PilotPose
    {
        private const string HeldName = "FPVHeldRemote";

        internal static void ApplyStance(Player player, bool on)
        {
            if (!player)
            {
                return;
            }

            player.SetCrouch(on && Cfg.Stance.Value == PilotStance.Crouch);

            // The remote hangs off the eye point, so the offset reads right, up, forward from there.
            Transform eye = player.m_eye ? player.m_eye : player.transform;
            Transform held = DroneFlight.FindDeep(eye, HeldName);
            if (!on)
            {
                if (held)
                {
                    Object.Destroy(held.gameObject);
                }
                return;
            }

            if (!held)
            {
                held = FpvAssets.NewRemote(eye).transform;
                held.name = HeldName;
            }

            held.localPosition = Cfg.HoldOffset.Value;
            // A negative pitch turns the remote's face back toward the eyes.
            held.localRotation = Quaternion.Euler(-Cfg.HoldTilt.Value, 0f, 0f);
            held.localScale = Vector3.one * Cfg.RemoteScale.Value;
        }
    }
}
