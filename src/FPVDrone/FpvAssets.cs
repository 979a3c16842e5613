/*
 * Loads and caches the assets for a drone and its remote: 3D models, particle materials, sounds
 * and inventory icons. Each getter builds its asset on first use and keeps it in a static field;
 * the Unity null check also treats a destroyed object as missing. Models come from embedded GLB
 * resources and are kept as hidden templates under one inactive holder, and callers get active
 * clones. When an embedded model, sound or icon render fails, a box, a synthesized clip or a drawn
 * icon is used instead. The mixer group and the game shader can only be found once the game's
 * scene and object database exist.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace FPVDrone
{
    /// <summary>
    /// Loads the embedded GLB models as hidden templates. If a model fails to load, a small flat box
    /// is used in its place.
    /// </summary>
    internal static class FpvAssets
    {
        static GameObject _droneTemplate, _remoteTemplate;
        static AudioClip _motor, _boom;
        static Material _particleAdd, _particleAlpha;
        static Transform _holder;
        internal static Sprite DroneIcon, RemoteIcon;
        static Texture2D _dot;
        static MethodInfo _loadImage;
        static AudioMixerGroup _sfxGroup;
        static bool _sfxSearched;   // group is looked up once the world is up

        /// <summary>
        /// Lazily creates one inactive root that survives scene loads, so templates parented here
        /// neither render nor run until they are cloned.
        /// </summary>
        static Transform Holder
        {
            get
            {
                if (_holder) return _holder;
                var go = new GameObject("FPVDroneTemplates");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _holder = go.transform;
                return _holder;
            }
        }
        internal static Transform PrefabHolder => Holder;

        /// <summary>
        /// Reads a manifest resource of this assembly into a byte array, or returns null if no
        /// resource has that name.
        /// </summary>
        static byte[] Resource(string name)
        {
            using var s = typeof(FpvAssets).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Returns the cached template or builds it into the given field. Any exception from
        /// loading, including a null resource, is logged and replaced by a flat box with its
        /// collider removed, so callers always get an object.
        /// </summary>
        static GameObject Template(ref GameObject cache, string res, string name)
        {
            if (cache) return cache;
            try { var go = GlbLoader.Load(Resource(res), name); go.transform.SetParent(Holder, false); cache = go; }
            catch (Exception e)
            {
                FpvPlugin.Error("Failed to load " + res + ": " + e);
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.DestroyImmediate(b.GetComponent<Collider>());
                b.name = name; b.transform.localScale = new Vector3(0.3f, 0.08f, 0.3f);
                b.transform.SetParent(Holder, false); cache = b;
            }
            return cache;
        }

        internal static GameObject NewDrone(Transform parent = null)
        {
            // The clone inherits the template's name with a clone suffix, so the name is reset;
            // SetActive makes the copy visible even though the template sits under an inactive
            // root.
            var go = UnityEngine.Object.Instantiate(Template(ref _droneTemplate, "drone.glb", "FPVDroneModel"), parent, false);
            go.name = "FPVDroneModel";
            go.SetActive(true);
            return go;
        }
        internal static GameObject NewRemote(Transform parent = null)
        {
            var go = UnityEngine.Object.Instantiate(Template(ref _remoteTemplate, "remote.glb", "FPVRemoteModel"), parent, false);
            go.name = "FPVRemoteModel";
            go.SetActive(true);
            return go;
        }

        /// <summary>Builds a material on the Standard shader where available, falling back to legacy diffuse and then the game's own shader.</summary>
        internal static Material MakeMaterial(Color color, Texture2D tex, float metallic, float gloss, bool blend)
        {
            // Falls back when Standard is missing or unsupported, then tries legacy diffuse, then
            // borrows a shader from a game item.
            var sh = Shader.Find("Standard");
            if (!sh || !sh.isSupported) sh = Shader.Find("Legacy Shaders/Diffuse");
            if (!sh) sh = GameShader();
            var m = new Material(sh) { color = color };
            if (tex) m.mainTexture = tex;
            // Metallic and gloss only apply to Standard; gloss is kept within 0.05 to 0.85, so a
            // request of 1 becomes 0.85.
            if (sh.name == "Standard") { m.SetFloat("_Metallic", Mathf.Clamp01(metallic)); m.SetFloat("_Glossiness", Mathf.Clamp(gloss, 0.05f, 0.85f)); }
            if (sh.name == "Standard" && blend)
            {
                // Transparent mode with premultiplied alpha.
                m.SetFloat("_Mode", 3f); m.SetInt("_SrcBlend", 1); m.SetInt("_DstBlend", 10);
                // Turns off depth writes and moves the material into the transparent render queue
                // so that it draws after opaque geometry.
                m.SetInt("_ZWrite", 0); m.EnableKeyword("_ALPHAPREMULTIPLY_ON"); m.renderQueue = 3000;
            }
            return m;
        }

        static Shader GameShader()
        {
            // Uses the shader on the first renderer of the club item prefab; if the object
            // database is not loaded yet or no renderer is found, Sprites/Default is used.
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Club") : null;
            var r = prefab ? prefab.GetComponentInChildren<Renderer>(true) : null;
            return r && r.sharedMaterial ? r.sharedMaterial.shader : Shader.Find("Sprites/Default");
        }
        /// <summary>
        /// Builds a 64x64 white texture once, with alpha fading from the center to zero at radius
        /// one.
        /// </summary>
        static Texture2D SoftDot()
        {
            if (_dot) return _dot;
            _dot = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64]; var rng = new System.Random(7);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Maps each pixel center into -1..1; for the pixel at x = 32, fx = 32.5 / 64 * 2 -
                // 1 = 0.015625.
                float fx = (x + .5f) / 64f * 2 - 1, fy = (y + .5f) / 64f * 2 - 1;
                float d = Mathf.Sqrt(fx * fx + fy * fy);
                float a = Mathf.Clamp01(1f - d);
                // Squaring makes the falloff softer, and the fixed-seed jitter scales alpha by 0.8
                // to 1.0 so that every run gives the same slightly grainy dot.
                a = a * a * (0.8f + 0.2f * (float)rng.NextDouble());
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            _dot.SetPixels32(px); _dot.Apply(); return _dot;
        }

        /// <summary>Soft round particle material: additive for fire, alpha blended for smoke and the blur discs. Each is built once.</summary>
        internal static Material ParticleMaterial(bool additive)
        {
            // Keeps one cached material per blend mode, and both share the same dot texture.
            var m = additive ? _particleAdd : _particleAlpha;
            if (m) return m;
            var sh = Shader.Find(additive ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended");
            if (!sh) sh = Shader.Find("Sprites/Default");
            m = new Material(sh) { name = additive ? "FPVParticleAdd" : "FPVParticleAlpha", mainTexture = SoftDot() };
            if (additive) _particleAdd = m; else _particleAlpha = m;
            return m;
        }

        internal static AudioClip Motor
        {
            get
            {
                if (_motor) return _motor;
                // LoadWav returns null when the resource is missing or is not 16-bit; that case
                // and any exception both fall through to the synthesized hum.
                try { _motor = LoadWav(Resource("motor.wav"), "fpv_motor", 0.25f); }
                catch (Exception e) { FpvPlugin.Error("motor.wav: " + e.Message); }
                if (!_motor) _motor = SynthMotor();
                return _motor;
            }
        }
        internal static AudioClip Boom => _boom ? _boom : (_boom = SynthBoom());

        /// <summary>
        /// Decode the built in motor .wav by hand (16-bit PCM). The tail is
        /// crossfaded into the start so it can loop without clicks.
        /// </summary>
        static AudioClip LoadWav(byte[] wav, string name, float crossfade)
        {
            if (wav == null) return null;
            // Starts at 12 to skip the RIFF header and walks chunks until it reaches data; without
            // a fmt chunk, 1 channel at 44100 Hz with 16 bits is assumed.
            int channels = 1, rate = 44100, bits = 16, pos = 12, dataOfs = -1, dataLen = 0;
            while (pos + 8 <= wav.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                int len = BitConverter.ToInt32(wav, pos + 4);
                // These offsets are relative to the chunk start: the 8-byte header plus the 2-byte
                // audio format put channels at +10, sample rate at +12 and bits per sample at +22.
                if (id == "fmt ") { channels = BitConverter.ToInt16(wav, pos + 10); rate = BitConverter.ToInt32(wav, pos + 12); bits = BitConverter.ToInt16(wav, pos + 22); }
                else if (id == "data") { dataOfs = pos + 8; dataLen = Math.Min(len, wav.Length - dataOfs); break; }
                // Chunks are padded to an even size, so an odd length skips one extra byte.
                pos += 8 + len + (len & 1);
            }
            if (dataOfs < 0 || bits != 16) return null;
            // Each frame is 2 bytes per channel; channels are averaged into one mono value scaled
            // to -1..1 by dividing by 32768.
            int frames = dataLen / (2 * channels);
            float[] all = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float s = 0;
                for (int c = 0; c < channels; c++) s += BitConverter.ToInt16(wav, dataOfs + (i * channels + c) * 2) / 32768f;
                all[i] = s / channels;
            }
            // Fade length is the crossfade time in frames, capped at a third of the clip; at 44100
            // Hz with 0.25 s that is 11025, but a 30000-frame file gives fade 10000 and body
            // 20000.
            int fade = Mathf.Min((int)(rate * crossfade), frames / 3);
            int body = frames - fade;
            float[] data = new float[body];
            Array.Copy(all, data, body);
            for (int i = 0; i < fade; i++)
            {
                float t = i / (float)fade;   // fade in over the tail
                // The tail after the body is blended into the start: at i = 0 the sample equals
                // all[body], which directly follows the last kept sample, so the loop point has no
                // jump.
                data[i] = all[i] * t + all[body + i] * (1 - t);
            }
            Normalize(data, 0.9f);
            return MakeClip(name, data, rate);
        }

        /// <summary>
        /// Creates a mono clip whose reader callback hands out samples in order, tracked by pos,
        /// and fills zeros once the array is used up.
        /// </summary>
        static AudioClip MakeClip(string name, float[] samples, int rate)
        {
            int pos = 0;
            return AudioClip.Create(name, samples.Length, 1, rate, false, buf =>
            {
                int n = Mathf.Min(buf.Length, samples.Length - pos);
                if (n > 0) Array.Copy(samples, pos, buf, 0, n);
                for (int i = Mathf.Max(n, 0); i < buf.Length; i++) buf[i] = 0;
                pos += Mathf.Max(n, 0);
            });
        }

        internal static bool LoadImage(Texture2D tex, byte[] data)
        {
            // ImageConversion.LoadImage is looked up by reflection once and cached; if it cannot
            // be found, the result is false and nothing is loaded.
            if (_loadImage == null) _loadImage = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            return _loadImage != null && (bool)_loadImage.Invoke(null, new object[] { tex, data, false });
        }

        /// <summary>
        /// Scales the samples so the loudest one reaches peak; the 0.0001 floor keeps an all-silent
        /// buffer from dividing by zero.
        /// </summary>
        static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f; foreach (var s in d) m = Mathf.Max(m, Mathf.Abs(s));
            var g = peak / m; for (int i = 0; i < d.Length; i++) d[i] *= g;
        }

        // Fallback motor hum for when motor.wav can't be loaded
        static AudioClip SynthMotor()
        {
            // One second of two sines, the second at twice the first's rate, plus fixed-seed
            // noise.
            const int n = 44100; var d = new float[n]; var rng = new System.Random(3);
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                d[i] = 0.5f * Mathf.Sin(1382.3008f * t) + 0.25f * Mathf.Sin(2764.6016f * t) + 0.15f * ((float)rng.NextDouble() * 2 - 1);
            }
            return MakeClip("fpv_motor_synth", d, 44100);
        }

        static AudioClip SynthBoom()
        {
            // Three seconds of sound: a short noise burst, a falling low thump and a slow rumble,
            // then normalized to 0.95.
            const int n = 44100 * 3;
            var d = new float[n]; var rng = new System.Random(11);
            float lp1 = 0, lp2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float white = (float)rng.NextDouble() * 2 - 1;
                // Two cascaded one-pole lowpasses; lp2 follows lp1 at half the rate, leaving only
                // the deep part of the noise.
                lp1 += (white - lp1) * 0.08f;           // the two big lowpasses turn into an explosion underwater thing
                lp2 += (lp1 - lp2) * 0.04f;
                // The exp(-60t) decay drops the burst to about 1/e within 17 ms, while the rumble
                // decays at exp(-1.3t) and lasts most of the clip.
                float noise = white * Mathf.Exp(-t * 60f);
                float thump = Mathf.Sin(2 * Mathf.PI * (55f - 25f * t) * t) * Mathf.Exp(-t * 4f);
                float rumble = lp2 * 6f * Mathf.Exp(-t * 1.3f);
                d[i] = noise * 0.9f + thump * 0.9f + rumble;
            }
            Normalize(d, 0.95f);
            return MakeClip("fpv_boom", d, 44100);
        }

        internal static AudioMixerGroup SfxGroup
        {
            get
            {
                // Before the network scene exists, this returns null without marking the search as
                // done, so a later call tries again; after one search, a miss stays null.
                if (_sfxSearched || !ZNetScene.instance) return _sfxGroup;
                _sfxSearched = true;
                foreach (var n in new[] { "sfx_wood_destroyed", "sfx_rock_hit", "sfx_build_hammer_wood", "sfx_arrow_hit" })
                {
                    var p = ZNetScene.instance.GetPrefab(n);
                    var s = p ? p.GetComponentInChildren<AudioSource>(true) : null;
                    // Takes the output group from the first listed game sound prefab whose audio
                    // source has one.
                    if (s && s.outputAudioMixerGroup) { _sfxGroup = s.outputAudioMixerGroup; break; }
                }
                return _sfxGroup;
            }
        }

        /// <summary>3D source with the game's normal falloff curve and mixer group so the volume slider in the sound settings still has an effect.</summary>
        internal static AudioSource AddSource(GameObject go, AudioClip clip, bool loop, float minDist, float maxDist)
        {
            // The source does not play on awake, so the caller must start it.
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.loop = loop; s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic; s.minDistance = minDist; s.maxDistance = maxDist;
            s.dopplerLevel = 0.6f; s.playOnAwake = false;
            if (SfxGroup) s.outputAudioMixerGroup = SfxGroup;
            return s;
        }

        /// <summary>The model is placed out at 5000 and rendered with a temporary camera and light into a sprite; a flat drawn icon is used if that fails.</summary>
        internal static void MakeIcons()
        {
            // Only builds icons that are still missing; RenderIcon destroys the model it is given,
            // and a null result falls back to a drawn icon.
            if (!DroneIcon) DroneIcon = RenderIcon(NewDrone(null), new Vector3(35f, -140f, 0)) ?? FlatIcon(new Color(0.2f, 0.2f, 0.22f));
            if (!RemoteIcon) RemoteIcon = RenderIcon(NewRemote(null), new Vector3(-55f, 180f, 0)) ?? FlatIcon(new Color(0.75f, 0.68f, 0.52f));
        }
        static Sprite RenderIcon(GameObject model, Vector3 euler)
        {
            GameObject camGo = null, lightGo = null;
            RenderTexture rt = null;
            try
            {
                Vector3 far = new Vector3(0, 5000, 0);
                model.transform.position = far; model.transform.rotation = Quaternion.Euler(euler);
                Bounds b = new Bounds(far, Vector3.zero);
                // Builds the bounds from all child renderers; the first flag makes the first
                // renderer's bounds replace the empty starting box.
                bool first = false; foreach (var r in model.GetComponentsInChildren<Renderer>()) { if (!first) b = r.bounds; else b.Encapsulate(r.bounds); first = true; }
                // Puts the whole model on layer 31, and the camera and light below cull to that
                // layer only, so nothing else in the world is drawn into the icon.
                int layer = 31; foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                // The camera stays disabled, so it only draws on the explicit Render call below.
                camGo = new GameObject("FPVIconCam"); var cam = camGo.AddComponent<Camera>(); cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0, 0, 0, 0); cam.cullingMask = 1 << layer;
                cam.orthographic = true; cam.orthographicSize = Mathf.Max(b.extents.x, b.extents.y) * 1.08f;
                // Sets the camera back along -Z by the box's half-diagonal plus 1, so the whole
                // box lies between the near and far planes.
                cam.transform.position = b.center - Vector3.forward * (b.extents.magnitude + 1f); cam.transform.rotation = Quaternion.identity;
                cam.nearClipPlane = 0.01f; cam.farClipPlane = b.extents.magnitude * 2 + 2;
                lightGo = new GameObject("FPVIconLight"); var sun = lightGo.AddComponent<Light>(); sun.type = LightType.Directional; sun.intensity = 1.3f; sun.cullingMask = 1 << layer;
                lightGo.transform.rotation = Quaternion.Euler(40, 30, 0);
                rt = RenderTexture.GetTemporary(128, 128, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // Raises the global ambient light only for this one render and then restores it.
                Color oldAmb = RenderSettings.ambientLight; RenderSettings.ambientLight = new Color(.55f, .55f, .55f);
                cam.Render(); RenderSettings.ambientLight = oldAmb;
                var old = RenderTexture.active; RenderTexture.active = rt;
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, 128, 128), 0, 0); tex.Apply();
                RenderTexture.active = old;
                // Counts pixels with alpha above 10; fewer than 200 of the 16384 pixels means the
                // render is treated as failed.
                var px = tex.GetPixels32(); int hit = 0; foreach (var p in px) if (p.a > 10) hit++;
                if (hit < 200) return null; // Not much rendered
                return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e) { FpvPlugin.Warn("Icon render failed: " + e.Message); return null; }
            finally
            {
                // Runs on success, failure and early return alike: it frees the temporary texture,
                // the camera, the light and the model clone.
                if (rt) RenderTexture.ReleaseTemporary(rt);
                if (camGo) UnityEngine.Object.Destroy(camGo);
                if (lightGo) UnityEngine.Object.Destroy(lightGo);
                UnityEngine.Object.Destroy(model);
            }
        }
        static Sprite FlatIcon(Color c)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Pixels within 3 of either diagonal form an X.
                bool ray = Mathf.Abs(x - y) < 4 || Mathf.Abs(x + y - 63) < 4;   // the two diagonal arms
                // Marks pixels within 10 of any of four points near the corners as round discs;
                // all other pixels are transparent.
                bool ring = false; foreach (var p in new[] { new Vector2(12, 12), new Vector2(51, 12), new Vector2(12, 51), new Vector2(51, 51) }) ring |= (new Vector2(x, y) - p).magnitude < 10f;
                px[y * 64 + x] = (ray || ring) ? (Color32)c : new Color32(0, 0, 0, 0);
            }
            tex.SetPixels32(px); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }
    }
}
