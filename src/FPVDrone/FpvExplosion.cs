using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FPVDrone
{
    /// <summary>
    /// The warhead: damage on the detonating client, and the blast every client sees and hears.
    /// </summary>
    internal static class FpvExplosion
    {
        static GameObject _effect;
        static string _effectFor;   // setting value the cached effect was looked up for

        /// <summary>One hit on every destructible in range, then the blast is shown on all clients.</summary>
        internal static void Detonate(Vector3 point, Player attacker)
        {
            float radius = Cfg.BlastRadius.Value;
            var done = new HashSet<IDestructible>();
            foreach (var c in Physics.OverlapSphere(point, radius))
            {
                var target = c.GetComponentInParent<IDestructible>();
                // An object with several colliders is hit once, through the first one found.
                if (target == null || !done.Add(target)) continue;
                Vector3 closest = c.ClosestPoint(point);
                // Full damage at the point, nothing at the radius.
                float f = Mathf.Clamp01(1f - Vector3.Distance(point, closest) / radius);
                if (f <= 0f) continue;
                // A point inside the collider gives no direction, so the collider's centre is used.
                Vector3 dir = closest - point;
                if (dir.sqrMagnitude < 1e-4f) dir = c.bounds.center - point;
                dir = dir.sqrMagnitude < 1e-4f ? Vector3.up : dir.normalized;

                var hit = new HitData();
                float dmg = Cfg.BlastDamage.Value * f, chop = Cfg.BlastChop.Value * f;
                // Half blunt, the rest fire and shrapnel.
                hit.m_damage.m_blunt = dmg * 0.5f;
                hit.m_damage.m_fire = dmg * 0.3f;
                hit.m_damage.m_pierce = dmg * 0.2f;
                hit.m_damage.m_chop = chop;
                hit.m_damage.m_pickaxe = chop;
                hit.m_point = closest;
                hit.m_dir = dir;
                hit.m_pushForce = 60f * f;
                if (attacker) hit.SetAttacker(attacker);
                target.Damage(hit);
            }
            FpvNet.SendBoom(point);
        }

        /// <summary>Vanilla effect, fire flash, smoke, light and sound at pos; all of it removes itself.</summary>
        internal static void Visual(Vector3 pos)
        {
            var fx = EffectPrefab();
            if (fx) UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(fx, pos, Quaternion.identity), 5f);

            var root = new GameObject("FPVBlast");
            root.transform.position = pos;
            Burst(root.transform, "Fire", true, 40, 0.45f, 5f, 2.5f, new Color(1f, 0.55f, 0.2f, 1f));
            Burst(root.transform, "Smoke", false, 30, 3.5f, 2f, 4f, new Color(0.22f, 0.21f, 0.2f, 0.55f));

            var flash = new GameObject("Flash");
            flash.transform.SetParent(root.transform, false);
            var light = flash.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.7f, 0.4f);
            light.intensity = 6f;
            light.range = Cfg.BlastRadius.Value * 3f;
            UnityEngine.Object.Destroy(flash, 0.25f);

            FpvAssets.AddSource(root, FpvAssets.Boom, false, 8f, 300f).Play();
            // The boom clip is 3 s long and the smoke lives 3.5 s.
            UnityEngine.Object.Destroy(root, 6f);
        }

        /// <summary>A one-shot burst of count particles, drawn additive (fire) or alpha blended (smoke).</summary>
        static void Burst(Transform root, string name, bool additive, int count, float life, float speed, float size, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            // The default cone emits along +Z; turned up, the burst rises.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.startLifetime = life;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = color;
            main.maxParticles = count;
            // No steady emission: the particles all come from the one Emit call.
            var emission = ps.emission;
            emission.enabled = false;
            // The engine adds the renderer together with the particle system.
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (!r) r = go.AddComponent<ParticleSystemRenderer>();
            r.sharedMaterial = FpvAssets.ParticleMaterial(additive);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Emit(count);
            ps.Play();
        }

        /// <summary>The prefab named by the setting, or an automatic pick among the scene's prefabs when it is empty.</summary>
        static GameObject EffectPrefab()
        {
            var scene = ZNetScene.instance;
            if (!scene) return null;
            string want = (Cfg.VanillaExplosion.Value ?? "").Trim();
            // Looked up once per setting value, so a missing name is warned about only once.
            if (_effectFor == want) return _effect;
            _effectFor = want;
            if (want.Length > 0)
            {
                _effect = scene.GetPrefab(want);
                if (!_effect) FpvPlugin.Warn("VanillaEffectPrefab '" + want + "' not found; no vanilla effect is spawned.");
                return _effect;
            }
            var found = scene.m_prefabs.Where(p => p && LooksLikeExplosion(p.name)).ToList();
            FpvPlugin.Log("Explosion effect candidates: " + (found.Count > 0 ? string.Join(", ", found.Select(p => p.name)) : "none"));
            // Sound-only prefabs (sfx_) come last, names that say "explosion" outright first.
            _effect = found.OrderBy(p => Rank(p.name)).FirstOrDefault();
            if (_effect) FpvPlugin.Log("Explosion effect: " + _effect.name);
            return _effect;
        }

        static bool LooksLikeExplosion(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("explosion") || n.Contains("fx_") && (n.Contains("blast") || n.Contains("explo") || n.Contains("fireball"));
        }
        static int Rank(string name)
        {
            string n = name.ToLowerInvariant();
            return n.StartsWith("sfx_") ? 2 : n.Contains("explosion") ? 0 : 1;
        }
    }
}
