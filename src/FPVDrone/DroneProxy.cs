/*
 * Keeps one cosmetic drone per peer id and moves it from network snapshots. Get builds the model,
 * props and a looping motor sound on first use and stores the proxy in a shared table. Feed
 * records the latest pose, velocity and throttle, and snaps the object into place on its first
 * call. Update eases toward a short velocity extrapolation, spins the props and sets the motor
 * sound from throttle, with negative throttle meaning motors off. A proxy that gets no feed for
 * three seconds destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FPVDrone
{
    /// What other peers see of another player's drone. Rebuilt locally (cosmetic
    /// only) and fed position/rotation/throttle from the owner's network stream.
    internal class DroneProxy : MonoBehaviour
    {
        private static readonly Dictionary<long, DroneProxy> All =
            new Dictionary<long, DroneProxy>();

        internal static DroneProxy Get(long id)
        {
            DroneProxy p;
            // An entry whose object was destroyed fails Unity's bool check, so a new proxy
            // replaces it.
            if (All.TryGetValue(id, out p) && p) return p;

            GameObject go = new GameObject("FPVDroneProxy_" + id);
            p = go.AddComponent<DroneProxy>();
            DroneFlight.CollectProps(FpvAssets.NewDrone(go.transform).transform, p._props, p._discs);
            p._motor = FpvAssets.AddSource(go, FpvAssets.Motor, true, 3f, 140f);
            p._motor.volume = 0f;
            p._motor.Play();
            All[id] = p;
            return p;
        }

        internal static void Remove(long id)
        {
            DroneProxy p;
            if (All.TryGetValue(id, out p) && p) Destroy(p.gameObject);
            All.Remove(id);
        }

        private readonly List<Transform> _props = new List<Transform>();
        private readonly List<Renderer> _discs = new List<Renderer>();
        private Vector3 _pos, _vel;
        private Quaternion _rot;
        private float _thr;
        private float _spin;
        private float _lastFeed;
        private AudioSource _motor;
        private bool _placed;

        internal void Feed(Vector3 pos, Quaternion rot, Vector3 vel, float thr)
        {
            _pos = pos;
            _rot = rot;
            _vel = vel;
            _thr = thr;
            _lastFeed = Time.time;
            if (!_placed)
            {
                transform.SetPositionAndRotation(pos, rot);
                _placed = true;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (Time.time - _lastFeed > 3f)
            {
                Destroy(gameObject);
                return;
            }
            // Extrapolation is capped at 0.25 s: fed 0.1 s ago at 10 m/s, the target sits 1 m
            // ahead, and after longer gaps it stays 2.5 m ahead.
            Vector3 target = _pos + _vel * Mathf.Min(Time.time - _lastFeed, 0.25f);
            // The factor 1 - exp(-14 dt) keeps the smoothing independent of frame rate; at 60 fps
            // each frame closes about 21% of the gap.
            transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-14f * dt));
            transform.rotation = Quaternion.Slerp(transform.rotation, _rot, 1f - Mathf.Exp(-14f * dt));

            bool motorsOn = _thr >= 0f;
            // At throttle 0.5 the spin target is 4100, which is approached at 12000 per second;
            // with motors off the spin falls at 2500 per second.
            _spin = Mathf.MoveTowards(_spin, motorsOn ? 1500f + _thr * 5200f : 0f,
                                      (motorsOn ? 12000f : 2500f) * dt);
            DroneFlight.SpinProps(_props, _discs, _spin, dt);
            float power = motorsOn ? 0.30f + _thr * 0.70f : 0f;
            _motor.volume = Mathf.MoveTowards(_motor.volume, power * Cfg.MotorVolume.Value, dt * 3f);
            _motor.pitch = 0.65f + Mathf.Max(_thr, 0f) * 0.85f + _vel.magnitude * 0.004f;
        }
    }
}
