/*
 * Builds, flies and retires one drone body. Spawn assembles the object with its collider,
 * rigidbody, propellers and motor sound. Update reads input into stick fields, adds up mouse
 * motion, handles the mode, chase, detonate and exit keys, and drives the props, model visibility
 * and audio. FixedUpdate uses up that mouse total once per physics step, applies drag and the
 * assist or manual controller, then runs the battery, signal, fuse, ground and unlinked checks
 * before sending state. Detonation, splashing and turning into an item each set Exploded before
 * destroying the object, so later calls in the same step do nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FPVDrone
{
    /// <summary>Flight modes in the order T cycles through them.</summary>
    internal enum FlightMode { Assist, Angle, Acro }

    /// <summary>
    /// The vehicle. Simulated by its owner's client, which sends its state over the network.
    /// Carries the signal link: while the pilot is alive and the drone is within range, the
    /// pilot flies it; terrain or buildings in the way weaken the link.
    /// </summary>
    internal class DroneFlight : MonoBehaviour
    {
        /// <summary>
        /// Used for the body mass and for every thrust, hover and weight calculation below.
        /// </summary>
        internal const float Mass = 1.1f;
        internal Rigidbody Body;
        internal Transform CamMount;
        internal Player Pilot;
        internal FlightMode Mode;
        /// <summary>
        /// Degrees. Mouse and right stick change these only in Assist; a mode switch resets them to
        /// the current heading and 5 degrees.
        /// </summary>
        internal float AimYaw;   // assist mode: where the crosshair is pointed
        internal float AimPitch;
        internal bool Chase;     // external chase camera instead of FPV
        internal float Throttle;
        /// <summary>
        /// Cleared only by Unlink. While false, input is zeroed, motors stop, battery and signal
        /// stop updating, and UpdateUnlinked runs.
        /// </summary>
        internal bool Linked = true;
        /// <summary>
        /// Fraction from 1 down to 0, drained by UpdateBattery.
        /// </summary>
        internal float Battery = 1f;
        internal float Signal = 1f;
        internal bool Armed;
        /// <summary>
        /// Seconds of physics steps since spawn. It gates the detonate and exit keys after 0.6 s
        /// and arming after 1.5 s.
        /// </summary>
        internal float FlightTime;
        internal float CamPitch;  // camera looks up/down relative to the frame
        internal float GroundDistance;
        internal Vector3 Home;
        internal bool Exploded;

        /// <summary>
        /// _props and _discs are parallel lists filled together by CollectProps, so index i of each
        /// belongs to the same propeller.
        /// </summary>
        private readonly List<Transform> _props = new List<Transform>();
        private readonly List<Renderer> _discs = new List<Renderer>();
        /// <summary>
        /// Current prop speed, passed to Rotate as degrees per second and eased toward the throttle
        /// target in Update.
        /// </summary>
        private float _spin;
        private float _acroThrottle;
        private AudioSource _motor;
        private float _badSignal;
        private float _restTime;
        private float _unlinkedTime;
        private float _pitchIn, _rollIn, _yawIn, _thrIn;
        private float _pitchSm, _rollSm;
        /// <summary>
        /// Mouse degrees summed over Update frames, then consumed and zeroed once per FixedUpdate.
        /// </summary>
        private Vector2 _mouse;
        private bool _boost, _cut;
        private Renderer[] _renderers;
        /// <summary>
        /// Starts false, so the first frame that should hide the model applies the shadow-only
        /// switch.
        /// </summary>
        private bool _hiddenFromFpv;

        internal bool Acro => Mode == FlightMode.Acro;

        /// <summary>
        /// Four-letter labels for the HUD message; any value that is not Angle or Assist shows as
        /// ACRO.
        /// </summary>
        internal static string ModeName(FlightMode m) => m == FlightMode.Angle ? "ANGL" : m == FlightMode.Assist ? "ASST" : "ACRO";

        // Game sensitivity scaled by the mod's own setting
        private static float MouseDeg => PlayerController.m_mouseSens * Cfg.MouseSens.Value;
        /// <summary>
        /// Full thrust in newtons. For example, with gravity -9.81 and a ThrustToWeight of 3 it is
        /// 3 × 1.1 × 9.81 ≈ 32.4 N, and hovering level needs a throttle of 1/3.
        /// </summary>
        private float MaxThrust => Cfg.ThrustToWeight.Value * Mass * -Physics.gravity.y;

        internal static DroneFlight Spawn(Player pilot, Vector3 pos, Quaternion rot)
        {
            // The root carries the collider, rigidbody and this component; the model is created
            // beneath it.
            var root = new GameObject("FPVDroneLive");
            root.transform.SetPositionAndRotation(pos, rot);

            // 'vehicle' = the game's layer for boats and carts; fall back to 'item', then the default layer
            int vehicleLayer = LayerMask.NameToLayer("vehicle");
            // NameToLayer returns -1 for an unknown name, which is why each fallback is tested
            // below zero.
            if (vehicleLayer < 0)
            {
                vehicleLayer = LayerMask.NameToLayer("item");
            }

            if (vehicleLayer < 0)
            {
                vehicleLayer = 0;
            }

            GameObject model = FpvAssets.NewDrone(root.transform);
            // The true argument includes inactive children, so every part of the model ends up on
            // the same layer.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = vehicleLayer;
            }

            Bounds local = FpvItems.LocalBounds(root.transform, model);

            var box = root.AddComponent<BoxCollider>();
            box.center = local.center;
            // The box is 80% of the model's width and depth. Its height is at least 0.08 so a flat
            // model still gets a usable collider.
            box.size = new Vector3(local.size.x * 0.8f, Mathf.Max(local.size.y, 0.08f), local.size.z * 0.8f);
            box.sharedMaterial = new PhysicsMaterial("fpv") { bounciness = 0.15f, dynamicFriction = 0.5f, staticFriction = 0.6f };

            var body = root.AddComponent<Rigidbody>();
            body.mass = Mass;
            // Linear damping is zero because FixedUpdate applies its own speed-dependent drag.
            body.linearDamping = 0f;
            body.angularDamping = 0.5f;
            body.maxAngularVelocity = 40f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection with interpolation keeps a fast, small body from
            // passing through thin geometry between steps.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // The centre of mass and a fixed inertia tensor replace the values the collider would
            // give. With a lower X and Z than Y, pitch and roll respond faster than yaw.
            body.centerOfMass = local.center;
            body.inertiaTensor = new Vector3(0.012f, 0.020f, 0.012f);

            var d = root.AddComponent<DroneFlight>();
            d.Body = body;
            d.Pilot = pilot;
            d.Home = pos;
            d.Mode = Cfg.StartMode.Value;
            d.AimYaw = rot.eulerAngles.y;
            d.AimPitch = 5f;
            d._renderers = model.GetComponentsInChildren<Renderer>(true);
            // Falls back to the model root when no child is named CamMount.
            d.CamMount = FindDeep(model.transform, "CamMount") ?? model.transform;
            d.SetupProps(model.transform);

            d._motor = FpvAssets.AddSource(root, FpvAssets.Motor, true, 3f, 140f);
            // Starts silent and looping. Update eases the volume toward the throttle-based level.
            d._motor.volume = 0f;
            d._motor.Play();

            return d;
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children, returning the first
        /// match in that order or null.
        /// </summary>
        internal static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }

            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), name);
                // Unity's implicit bool check, true only for a live, non-null Transform.
                if (f)
                {
                    return f;
                }
            }

            return null;
        }

        /// <summary>Registers the prop transforms and attaches a blur disc to each.</summary>
        internal static void CollectProps(Transform root, List<Transform> props, List<Renderer> discs)
        {
            // Any transform whose name starts with Prop_ counts, inactive ones included. The disc
            // is added in the same step so the two lists keep equal length.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("Prop_"))
                {
                    continue;
                }
                props.Add(t);
                discs.Add(MakeBlurDisc(t));
            }
        }

        private void SetupProps(Transform model) => CollectProps(model, _props, _discs);

        /// <summary>Faint circle at the prop so fast-spinning props read as a blur.</summary>
        private static Renderer MakeBlurDisc(Transform prop)
        {
            var mf = prop.GetComponent<MeshFilter>();
            // The radius is the larger horizontal half-extent of the prop mesh, or 0.09 when there
            // is no mesh.
            float r = mf && mf.sharedMesh ? Mathf.Max(mf.sharedMesh.bounds.extents.x, mf.sharedMesh.bounds.extents.z) : 0.09f;
            var go = new GameObject("PropDisc");
            // The disc is a sibling of the prop, not a child, so it takes the prop's position and
            // tilt but not its spin.
            go.transform.SetParent(prop.parent, false);
            go.transform.localPosition = prop.localPosition;
            go.transform.localRotation = prop.localRotation;
            go.layer = prop.gameObject.layer;

            // Fan of triangles, wound both ways so the disc shows from above and below
            var verts = new Vector3[25];
            // Vertex 0 is the centre and 1 to 24 are the rim. Each of the 24 segments gets two
            // triangles, one per winding, giving 48 triangles and 144 indices.
            var tris = new int[24 * 3 * 2];
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI * 2f / 24;
                verts[i + 1] = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Next rim vertex, wrapping at the end: for i = 23, n = (24 % 24) + 1 = 1.
                int n = (i + 1) % 24 + 1;
                tris[i * 6] = 0; tris[i * 6 + 1] = n; tris[i * 6 + 2] = i + 1;
                tris[i * 6 + 3] = 0; tris[i * 6 + 4] = i + 1; tris[i * 6 + 5] = n;
            }
            var mesh = new Mesh { vertices = verts, triangles = tris };
            mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            // Each disc gets its own material copy because SpinProps writes the alpha into
            // sharedMaterial, which would otherwise be shared. Alpha starts at 0 and the renderer
            // starts off.
            mr.sharedMaterial = new Material(FpvAssets.ParticleMaterial(false)) { color = new Color(0.08f, 0.08f, 0.08f, 0f) };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.enabled = false;
            // The disc's own mesh and material are destroyed with it.
            var owned = go.AddComponent<DiscResources>();
            owned.Mesh = mesh;
            owned.Material = mr.sharedMaterial;
            return mr;
        }

        /// <summary>Spins the model props and fades the blur discs in once the spin is fast enough.</summary>
        internal static void SpinProps(List<Transform> props, List<Renderer> discs, float spin, float dt)
        {
            // Indexes discs with the prop index, relying on the parallel lists built by
            // CollectProps.
            for (int i = 0; i < props.Count; i++)
            {
                Transform t = props[i];
                if (!t)
                {
                    continue;
                }

                // Decided only by the name suffix, so naming the model's props differently changes
                // which ones spin backwards.
                bool ccw = t.name.EndsWith("FR") || t.name.EndsWith("BL"); // diagonal pair turns the other way
                t.Rotate(0f, (ccw ? -1f : 1f) * spin * dt, 0f, Space.Self);

                Renderer mr = discs[i];
                if (mr)
                {
                    // Alpha ramps from 0 at spin 900 to a maximum of 0.45 at spin 3900. For
                    // example, spin 2400 gives 0.5 × 0.45 = 0.225. The disc turns on only above
                    // about 967, where the fade passes 0.01.
                    float fade = Mathf.Clamp01((spin - 900f) / 3000f) * 0.45f;
                    mr.enabled = fade > 0.01f;
                    if (mr.enabled)
                    {
                        Color c = mr.sharedMaterial.color;
                        c.a = fade;
                        mr.sharedMaterial.color = c;
                    }
                }
            }
        }

        // ------------------------------------------------------------ input

        private bool InputAllowed()
        {
            if (!Linked)
            {
                return false; // lost drone drifts - the pilot's controls are theirs again
            }

            // Any open game menu, console, inventory or map hands the input back to the game.
            if (Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
            {
                return false;
            }

            if (Chat.instance && Chat.instance.HasFocus())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns -1, 0 or 1 from two buttons; both held cancel to 0.
        /// </summary>
        private static float Axis(string pos, string neg) => (ZInput.GetButton(pos) ? 1f : 0f) - (ZInput.GetButton(neg) ? 1f : 0f);

        private void Update()
        {
            float dt = Time.deltaTime;

            if (InputAllowed())
            {
                // Mouse drives the camera in every mode
                Vector2 look = ZInput.GetMouseDelta() * MouseDeg;
                // The mod setting and the game setting combine as an exclusive-or, so enabling
                // both leaves the mouse un-inverted.
                if (Cfg.InvertMouseY.Value != PlayerController.m_invertMouse)
                {
                    look.y = -look.y;
                }

                // Added to a running total so mouse motion from several render frames is not lost
                // before the next physics step.
                _mouse += look;

                if (Mode == FlightMode.Assist)
                {
                    AimYaw = Mathf.Repeat(AimYaw + look.x, 360f);
                    AimPitch = Mathf.Clamp(AimPitch - look.y, -60f, 85f);
                }

                // Stick Y is negated so pushing up gives a positive value, matching the Forward
                // button in the sums below.
                Vector2 left = new Vector2(ZInput.GetJoyLeftStickX(), -ZInput.GetJoyLeftStickY());
                Vector2 right = new Vector2(ZInput.GetJoyRightStickX(), -ZInput.GetJoyRightStickY());
                bool pad = ZInput.IsGamepadActive();
                if (!pad)
                {
                    // Without an active gamepad the sticks are zeroed so drift cannot add to
                    // keyboard input.
                    left = right = Vector2.zero;
                }

                _boost = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");

                if (Acro)
                {
                    // In Acro, Forward/Backward and Jump/Crouch both change throttle. The result
                    // can reach ±2 because it is not clamped here; FlyManual turns it into a
                    // throttle rate.
                    _thrIn = Axis("Forward", "Backward") + Axis("Jump", "Crouch");
                    _yawIn = Axis("Right", "Left") + left.x;
                    _pitchIn = right.y; // right stick = pitch/roll rate
                    _rollIn = right.x;
                    _cut = false;
                    if (pad)
                    {
                        // Maps stick Y from -1..1 to throttle 0..1: centre gives 0.5, full down
                        // gives 0. This overwrites the value that FlyManual accumulates.
                        _acroThrottle = Mathf.Clamp01((left.y + 1f) * 0.5f); // left stick sets absolute throttle
                    }
                }
                else if (Mode == FlightMode.Assist)
                {
                    // In Assist the right stick turns the aim at up to 150°/s yaw and 110°/s
                    // pitch, on top of the mouse change above.
                    AimYaw = Mathf.Repeat(AimYaw + right.x * 150f * dt, 360f);
                    AimPitch = Mathf.Clamp(AimPitch - right.y * 110f * dt, -60f, 85f);
                    _pitchIn = Mathf.Clamp(Axis("Forward", "Backward") + left.y, -1f, 1f);
                    _rollIn = Mathf.Clamp(Axis("Right", "Left") + left.x, -1f, 1f);
                    // Triggers add to the climb input only when a gamepad is active. The sum is
                    // clamped so button and trigger together cannot exceed ±1.
                    _thrIn = Mathf.Clamp(Axis("Jump", "Crouch") + (pad ? ZInput.GetJoyRTrigger() - ZInput.GetJoyLTrigger() : 0f), -1f, 1f);
                    _yawIn = 0f;
                    _cut = false;
                }
                else
                {
                    // Angle: left stick throttle/yaw, right stick steers
                    _pitchIn = Mathf.Clamp(Axis("Forward", "Backward") + right.y, -1f, 1f);
                    _rollIn = Mathf.Clamp(Axis("Right", "Left") + right.x, -1f, 1f);
                    _thrIn = Mathf.Clamp(Axis("Jump", "Crouch") + left.y, -1f, 1f);
                    _yawIn = left.x;
                    _cut = false;
                }

                if (ZInput.GetKeyDown(Cfg.KeyMode.Value, true))
                {
                    // Cycles in enum order: Assist → Angle → Acro → Assist.
                    Mode = (FlightMode)(((int)Mode + 1) % 3);
                    // Copying the live throttle into the Acro throttle keeps thrust from jumping
                    // when entering Acro.
                    _acroThrottle = Throttle;
                    CamPitch = 0f;
                    Vector3 f = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                    // When the nose points nearly straight up or down the horizontal direction is
                    // too short to give a heading, so the previous AimYaw is kept.
                    if (f.sqrMagnitude > 0.01f)
                    {
                        AimYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                    }

                    AimPitch = 5f;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Flight mode: " + ModeName(Mode));
                }

                if (ZInput.GetKeyDown(Cfg.KeyChase.Value, true))
                {
                    Chase = !Chase;
                }

                if (ZInput.GetMouseButtonDown(2)) // middle click re-centres both views
                {
                    CamPitch = 0f;
                    AimPitch = 5f;
                }

                // The short delay keeps a key press carried over from launching from detonating or
                // exiting at once.
                if (FlightTime > 0.6f)
                {
                    if (ZInput.GetKeyDown(Cfg.KeyDetonate.Value, true) || ZInput.GetButtonDown("JoyAttack"))
                    {
                        Detonate(transform.position);
                        // Returning skips the rest of Update for this frame because the object has
                        // just been marked exploded and scheduled for destruction.
                        return;
                    }
                    if (ZInput.GetKeyDown(Cfg.KeyExit.Value, true) || ZInput.GetButtonDown("JoyUse"))
                    {
                        FpvSession.Disconnect("DISCONNECTED");
                        return;
                    }
                }
            }
            else
            {
                // Mouse motion is not cleared here, but it is only added while input is allowed.
                _pitchIn = _rollIn = _yawIn = _thrIn = 0f;
                _boost = false;
            }

            // In linked first-person view the model casts shadows only, so it does not block the
            // camera but still shows a shadow. Renderers are updated only when this state changes.
            bool hide = Linked && !Chase;
            if (hide != _hiddenFromFpv && _renderers != null)
            {
                _hiddenFromFpv = hide;
                foreach (Renderer r in _renderers)
                {
                    if (r)
                    {
                        r.shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }
            }

            // Props spin up and down with the throttle, with a fading blur disc over the fast ones
            bool running = Linked && Battery > 0f;
            // Throttle 0 gives 1500 and full throttle 6700, so the blur discs show even at idle.
            // With the motors off the target is 0.
            float targetRpm = running ? 1500f + Throttle * 5200f : 0f;
            // Spin-up is fast, at 12000 per second, while spin-down coasts at 2500 per second. The
            // slower coast keeps props turning briefly after the link or battery ends.
            _spin = Mathf.MoveTowards(_spin, targetRpm, (running ? 12000f : 2500f) * dt);
            SpinProps(_props, _discs, _spin, dt);

            // In FPV the drone model is shadow-only, but the blur discs would still show - force them off
            if (_hiddenFromFpv)
            {
                // Runs after SpinProps because SpinProps may just have re-enabled the discs.
                foreach (Renderer r in _discs)
                {
                    if (r)
                    {
                        r.enabled = false;
                    }
                }
            }

            float speed = Body.linearVelocity.magnitude;
            // With the motors off, the sound fades with the coasting props, from 0.4 at spin 3000
            // or more down to silence.
            float motor = running ? 0.3f + Throttle * 0.7f : Mathf.Clamp01(_spin / 3000f) * 0.4f;
            _motor.volume = Mathf.MoveTowards(_motor.volume, motor * Cfg.MotorVolume.Value, dt * 3f);
            // Pitch rises with throttle and slightly with speed. The Lerp by dt × 8 smooths sudden
            // throttle changes.
            _motor.pitch = Mathf.Lerp(_motor.pitch, 0.65f + Throttle * 0.85f + speed * 0.004f, dt * 8f);
        }

        // ------------------------------------------------------------ flight

        private void FixedUpdate()
        {
            // Destroy is deferred, so physics steps can still arrive after detonation. This guard
            // stops them from flying or sending state.
            if (Exploded)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            FlightTime += dt;
            Vector3 v = Body.linearVelocity;

            bool motorsOn = Linked && Battery > 0f;

            // Quadratic drag caps flight so terminal speed is ~TopSpeed at full thrust
            float k = MaxThrust / (Cfg.TopSpeed.Value * Cfg.TopSpeed.Value);
            // Chosen so that at TopSpeed the quadratic part equals MaxThrust. For example, with
            // MaxThrust 32.4 and TopSpeed 30, k ≈ 0.036 and drag at 30 m/s is 32.4 plus the small
            // linear 0.05 × 30. The linear term gives some drag at low speed.
            Vector3 drag = -v * (v.magnitude * k + 0.05f);
            Body.AddForce(drag, ForceMode.Force);

            Vector2 mouse = _mouse;
            // The total is taken and zeroed even in Assist, where Update has already applied it to
            // the aim, so old motion never carries into a manual mode.
            _mouse = Vector2.zero;

            if (Mode == FlightMode.Assist)
            {
                // Assist receives the drag force so it can add enough thrust to cancel it.
                FlyAssist(dt, v, drag, motorsOn);
            }
            else
            {
                FlyManual(dt, v, mouse, motorsOn);
            }

            UpdateBattery(dt);
            UpdateSignal(dt);
            UpdateFuse();
            UpdateGround();

            if (!Linked)
            {
                UpdateUnlinked(dt);
            }

            // Skipped when a check in this step exploded, splashed or dropped the drone.
            if (!Exploded) FpvNet.SendState(this);
        }

        // --- Assist: flies towards the aim direction ---

        /// <summary>
        /// The sticks ask for a velocity along the aim direction; the frame tilts to produce the
        /// force that needs (with gravity and drag added in) and the throttle follows it.
        /// </summary>
        private void FlyAssist(float dt, Vector3 v, Vector3 drag, bool motorsOn)
        {
            Quaternion goalYaw = Quaternion.Euler(0f, AimYaw, 0f);

            // Forward travel follows the aim pitch, so pushing forward while looking up also
            // climbs. The sideways vector stays level.
            Vector3 ahead = Quaternion.Euler(AimPitch, AimYaw, 0f) * Vector3.forward;
            Vector3 right = goalYaw * Vector3.right;
            float speed = Cfg.TopSpeed.Value * (_boost ? 0.95f : 0.55f);

            // Velocity the sticks ask for, turned into a capped acceleration
            Vector3 desired = ahead * (_pitchIn * speed) + right * (_rollIn * speed * 0.45f) + Vector3.up * (_thrIn * 7f);
            // Steering acceleration is 1.6 per second of velocity error, capped at 22 m/s².
            desired = Vector3.ClampMagnitude((desired - v) * 1.6f, 22f);

            // Force for that plus gravity and drag; the tilt is limited by capping the
            // horizontal part against the vertical one, then the whole by the available thrust
            Vector3 need = Mass * desired - Mass * Physics.gravity - drag;
            float bankMax = (_boost ? 78f : 62f) * Mathf.Deg2Rad;
            // The vertical part never falls below a quarter of the weight, so even a dive request
            // leaves some lift for the tilt limit below.
            float climb = Mathf.Max(need.y, Mass * -Physics.gravity.y * 0.25f);
            // Horizontal force is capped at climb × tan(bank), which limits the tilt to bankMax.
            // For example, at 62° tan ≈ 1.88, so a climb of 10.8 N allows about 20.3 N sideways.
            // The whole vector is then capped at MaxThrust.
            need = Vector3.ClampMagnitude(Vector3.ClampMagnitude(new Vector3(need.x, 0f, need.z), climb * Mathf.Tan(bankMax)) + Vector3.up * climb, MaxThrust);

            // Projects the required force onto the frame's current up axis, so thrust builds only
            // as the frame rotates to face it. Throttle moves at most 6 per second.
            float target = motorsOn ? Mathf.Clamp01(Vector3.Dot(need, transform.up) / MaxThrust) : 0f;
            Throttle = Mathf.MoveTowards(Throttle, target, dt * 6f);
            Body.AddForce(transform.up * (MaxThrust * Throttle), ForceMode.Force);

            if (!motorsOn)
            {
                return;
            }

            // Tilt to match the demanded thrust
            Quaternion goalTilt = Quaternion.FromToRotation(Vector3.up, need.normalized) * goalYaw;
            // 1 - exp(-k·dt) blends the same amount per second at any step size. At dt 0.02 it is
            // about 0.27 toward the target each step.
            Body.angularVelocity = Vector3.Lerp(Body.angularVelocity, AttitudeRate(goalTilt, 7f, 10f), 1f - Mathf.Exp(-16f * dt));
        }

        /// <summary>
        /// Angular velocity that swings the body onto a goal orientation, capped at the given limit.
        /// </summary>
        private Vector3 AttitudeRate(Quaternion goal, float gain, float limit)
        {
            // Rotation from the current orientation to the goal, in world space, which matches
            // Rigidbody.angularVelocity.
            Quaternion err = goal * Quaternion.Inverse(transform.rotation);
            err.ToAngleAxis(out float deg, out Vector3 axis);
            // ToAngleAxis gives 0–360, so angles above 180 become negative to turn the short way.
            // For example, 350 becomes -10.
            if (deg > 180f)
            {
                deg -= 360f;
            }

            // A goal equal to the current orientation can give a NaN or zero axis; returning zero
            // avoids passing NaN into the body.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f)
            {
                return Vector3.zero;
            }

            // Rate is the error in radians times the gain. For example, a 10° error with gain 7
            // gives about 1.22 rad/s, capped at the limit.
            return Vector3.ClampMagnitude(axis * (deg * Mathf.Deg2Rad * gain), limit);
        }

        // --- Acro (rates) and Angle (tilt) ---

        private void FlyManual(float dt, Vector3 v, Vector2 mouse, bool motorsOn)
        {
            // Throttle that holds height at the current tilt; cos is clamped so it
            // doesn't blow up as the tilt nears 90 degrees
            float upAngle = Vector3.Angle(transform.up, Vector3.up);
            // Level with a ratio of 3 this is 0.33; at 60° tilt cos is 0.5, giving 0.67. Past
            // about 69.5° cos stays at 0.35, about 0.95.
            float hover = Mass * -Physics.gravity.y / (MaxThrust * Mathf.Max(Mathf.Cos(upAngle * Mathf.Deg2Rad), 0.35f));

            float target;
            if (Acro)
            {
                // Acro throttle changes at up to 0.8 per second per unit of input and holds its
                // level when input stops.
                _acroThrottle = Mathf.Clamp01(_acroThrottle + _thrIn * 0.8f * dt);
                target = _boost ? 1f : _acroThrottle;
            }
            else if (_boost)
            {
                // Boost in Angle gives at least 85% throttle, or more if the tilt needs more to
                // hold height.
                target = Mathf.Max(hover, 0.85f);
            }
            else if (_thrIn > 0.01f)
            {
                // Input blends from hover toward full throttle when climbing, or toward 0.04 when
                // descending, so full down keeps a trickle of thrust.
                target = Mathf.Lerp(hover, 1f, _thrIn);
            }
            else if (_thrIn < -0.01f)
            {
                target = Mathf.Lerp(hover, 0.04f, -_thrIn);
            }
            else
            {
                // Height hold trims throttle against vertical speed. For example, rising at 2 m/s
                // subtracts 0.16. The correction stops growing at ±0.25, reached at 3.125 m/s.
                target = hover - Mathf.Clamp(v.y * 0.08f, -0.25f, 0.25f); // gentle height hold on trim
            }

            if (_cut || !motorsOn)
            {
                target = 0f;
            }

            target = Mathf.Clamp01(target);
            Throttle = Mathf.MoveTowards(Throttle, target, dt * 6f);
            Body.AddForce(transform.up * (MaxThrust * Throttle), ForceMode.Force);

            if (!motorsOn)
            {
                return;
            }

            // Acro: mouse and sticks set body rates directly. Angle: the frame is steered
            // onto a tilt referenced to level, keeping its heading.
            Vector3 rate;
            if (Acro)
            {
                const float max = 1600f;
                float g = Cfg.AcroRate.Value;
                rate = new Vector3(
                    -mouse.y / dt + _pitchIn * g,
                    _yawIn * Cfg.YawRate.Value,
                    -mouse.x / dt - _rollIn * g);
                // Caps the combined rate vector at 1600°/s, not each axis separately.
                rate = Vector3.ClampMagnitude(rate, max);
                // Rates are built in body axes and turned to world space because angularVelocity
                // is world-space.
                rate = transform.TransformDirection(rate * Mathf.Deg2Rad); // body rates, no horizon
            }
            else
            {
                // Smoothed stick tilt
                _pitchSm = Mathf.MoveTowards(_pitchSm, _pitchIn, dt * 2.5f);
                // Stick tilt moves at 2.5 per second, so a full deflection takes 0.4 s to reach.
                _rollSm = Mathf.MoveTowards(_rollSm, _rollIn, dt * 2.5f);

                // In Angle, vertical mouse movement tilts only the camera, limited to 75° down and
                // 35° up.
                CamPitch = Mathf.Clamp(CamPitch + mouse.y, -75f, 35f);
                float maxTilt = Cfg.MaxTilt.Value + (_boost ? 20f : 0f);

                // Keep the current compass heading so stick input is relative to where we point
                Vector3 h = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                if (h.sqrMagnitude < 0.01f) // pointed straight up/down
                {
                    // For a frame pointing straight up or down, the heading is taken from the up
                    // axis instead, flipped by the sign of forward.y so it points the same way the
                    // nose went past vertical.
                    h = Vector3.ProjectOnPlane(-transform.up * Mathf.Sign(transform.forward.y), Vector3.up);
                }

                float heading = Mathf.Atan2(h.x, h.z) * Mathf.Rad2Deg;
                Quaternion goal = Quaternion.Euler(_pitchSm * maxTilt, heading, -_rollSm * maxTilt);

                // Yaw from mouse and stick, clamped so a fast swing doesn't flip the frame
                float yawRate = Mathf.Clamp(mouse.x / dt + _yawIn * Cfg.YawRate.Value, -720f, 720f);
                // Yaw is added about world up on top of the level-referenced attitude correction,
                // so turning does not disturb the tilt goal.
                rate = AttitudeRate(goal, 6f, 12f) + Vector3.up * (yawRate * Mathf.Deg2Rad);
            }

            // A faster blend than Assist (22 against 16) makes manual modes respond more sharply
            // to input.
            Body.angularVelocity = Vector3.Lerp(Body.angularVelocity, rate, 1f - Mathf.Exp(-22f * dt));
        }

        // --- battery / signal / fuse ---

        private void UpdateBattery(float dt)
        {
            if (!Linked || Battery <= 0f)
            {
                return;
            }

            // Drain scales with throttle relative to the share of thrust a hover needs
            float thrustUse = 1f / Mathf.Max(Cfg.ThrustToWeight.Value, Mass);
            // The drain rate is 1 when the throttle equals the level-hover share 1/ThrustToWeight
            // (the ratio is floored at 1.1). For example, with a ratio of 3, full throttle drains
            // 1.3 / 0.633 ≈ 2.05 times faster. BatterySeconds is floored at 10.
            Battery -= (dt / Mathf.Max(Cfg.BatterySeconds.Value, 10f)) * (0.3f + Throttle) / (0.3f + thrustUse);
            if (Battery <= 0f)
            {
                // Clamped to zero so the check at the top stops further drain.
                Battery = 0f;
                FpvSession.Disconnect("BATTERY EMPTY");
            }
        }

        private void UpdateSignal(float dt)
        {
            if (!Linked)
            {
                return;
            }

            if (!Pilot || Pilot.IsDead())
            {
                FpvSession.Disconnect("PILOT DOWN");
                return;
            }

            // Measured from about head height above the pilot's position.
            Vector3 from = Pilot.transform.position + Vector3.up * 1.6f;
            float range = Cfg.SignalRange.Value;
            float dist = Vector3.Distance(from, transform.position);

            // Quality fades over the last 40% of the range
            float q = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(range * 0.6f, range, dist));

            // Terrain or buildings in the way weaken the link, more so further out
            LayerMask losMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            if (Physics.Linecast(from, transform.position, losMask, QueryTriggerInteraction.Ignore))
            {
                // A blocked line of sight scales quality to 55% and subtracts up to 0.35, growing
                // from 15% to 50% of the range. At 800 m of 1000 that is 0.275 - 0.35, clamped to
                // 0.
                q = q * 0.55f - Mathf.InverseLerp(range * 0.15f, range * 0.5f, dist) * 0.35f;
            }

            // Smoothed at rate 3 per second, so short blockages only dip the signal.
            Signal = Mathf.Lerp(Signal, Mathf.Clamp01(q), dt * 3f);

            // Counts only continuous time below 0.06; any better step resets it, and 0.8 s in a
            // row ends the link.
            _badSignal = Signal < 0.06f ? _badSignal + dt : 0f;
            if (_badSignal > 0.8f)
            {
                FpvSession.Disconnect("NO SIGNAL");
            }
        }

        private void UpdateFuse()
        {
            // Arms once only: after 1.5 s of flight and once beyond ArmDistance from the pilot. It
            // stays armed after that.
            if (!Armed && Pilot && FlightTime > 1.5f && Vector3.Distance(Pilot.transform.position, transform.position) > Cfg.ArmDistance.Value)
            {
                Armed = true;
            }

            if (!Armed || !Cfg.ProximityFuse.Value)
            {
                return;
            }

            // The 0.6 m sphere skips the pilot and dead characters. The first other living
            // character found sets off the detonation.
            foreach (Collider c in Physics.OverlapSphere(transform.position, 0.6f, LayerMask.GetMask("character", "character_net", "character_noenv"), QueryTriggerInteraction.Ignore))
            {
                Character ch = c.GetComponentInParent<Character>();
                if (ch && ch != Pilot && !ch.IsDead())
                {
                    Detonate(transform.position);
                    return;
                }
            }
        }

        private void UpdateGround()
        {
            // 500 means nothing was hit within 500 m. UpdateUnlinked uses this to decide whether
            // the drone is resting on the ground.
            GroundDistance = Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 500f, LayerMask.GetMask("terrain", "static_solid", "piece", "Default"), QueryTriggerInteraction.Ignore) ? hit.distance : 500f;

            if (ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel - 0.3f)
            {
                // Drones don't float
                Exploded = true;
                // End is sent before the disconnect and destroy, and Exploded is set first so
                // FixedUpdate sends no more state.
                FpvNet.SendEnd();
                if (Linked)
                {
                    FpvSession.Disconnect("SPLASHED");
                }
                Destroy(gameObject);
            }
        }

        private void UpdateUnlinked(float dt)
        {
            _unlinkedTime += dt;
            // Resting means under 0.2 m/s and within 0.6 m of the ground.
            bool resting = Body.linearVelocity.sqrMagnitude < 0.04f && GroundDistance < 0.6f;
            _restTime = resting ? _restTime + dt : 0f;

            // After 1.2 s of continuous rest, or 40 s unlinked in any case, the drone turns back
            // into an item.
            if (_restTime > 1.2f || _unlinkedTime > 40f)
            {
                BecomeItem();
            }
        }

        private void BecomeItem()
        {
            if (Exploded)
            {
                return;
            }

            Exploded = true;
            FpvNet.SendEnd();

            if (FpvItems.Drone)
            {
                // The item data is cloned so changing the stack does not alter the prefab. Only
                // the yaw is kept, so the item lands upright.
                ItemDrop.ItemData data = FpvItems.Drone.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = 1;
                ItemDrop.DropItem(data, 1, transform.position + Vector3.up * 0.15f, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            }

            Destroy(gameObject);
        }

        private void OnCollisionEnter(Collision c)
        {
            if (Exploded)
            {
                return;
            }

            float speed = c.relativeVelocity.magnitude;
            // Only an armed drone explodes on impact, and only when the relative speed at contact
            // reaches FuseSpeed.
            if (Armed && speed >= Cfg.FuseSpeed.Value)
            {
                Vector3 point = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
                Detonate(point);
            }
        }

        internal void Detonate(Vector3 point)
        {
            if (Exploded)
            {
                return;
            }

            Exploded = true;
            FpvExplosion.Detonate(point, Pilot);
            FpvNet.SendEnd();
            if (Linked)
            {
                // Detonation ends a live link through LinkLost, where battery, signal and splash
                // use Disconnect.
                FpvSession.LinkLost("SIGNAL LOST", true);
            }

            Destroy(gameObject);
        }

        internal void Unlink()
        {
            Linked = false;
            // Leaving chase view off means the view mode is not carried over once the drone is
            // lost.
            Chase = false;
        }

        private void OnDestroy()
        {
            // Only the session's current drone clears the session's reference, so destroying some
            // other drone leaves it alone.
            if (FpvSession.Flight == this)
            {
                FpvSession.Forget(this);
            }
        }

        /// <summary>Holds what MakeBlurDisc builds for one disc and destroys it with the disc.</summary>
        private class DiscResources : MonoBehaviour
        {
            /// <summary>
            /// Created at runtime in MakeBlurDisc. These are freed only by an explicit Destroy, not
            /// by destroying the GameObject.
            /// </summary>
            internal Mesh Mesh;
            internal Material Material;

            private void OnDestroy()
            {
                Destroy(Mesh);
                Destroy(Material);
            }
        }
    }
}
