/*
 * Runs a menu backdrop from Update and LateUpdate on unscaled time. Update steps a ball through a
 * cycle of hidden, appear, rest, flight, in-net and vanish states. It also rewrites cached
 * emission colours on the listed renderers through one shared property block, and turns a private
 * copy of the skybox. A goal landing feeds the rest of the scene through two fields: m_Flash,
 * which the neon pass decays and adds to the goal strips, and m_ShakeUntil, which LateUpdate reads
 * to shake the camera. OnEnable builds the block, the emission cache and the sky copy that the
 * update methods rely on.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Unity.FPS.Party
{
    // Living background for the menus.
    //  - Camera drift: small positional + rotational sway around the base view.
    //  - Ball: now and then a ball appears inside ShotArea, rests a moment and is kicked
    //    along a curved arc into the goal at ShotTarget. The goal ends in an explosion,
    //    then the ball rolls on into the net and shrinks away until the next one.
    //  - Neon: emission pulses on the goal strips (bright flash + camera shake per shot) and a
    //    slow breathing pulse on the banners and side trim.
    // All offsets are applied in LateUpdate on top of the camera's own positioning and
    // removed at the start of the next frame, so the two never fight over the
    // camera. No textures are allocated; the sky copy and cached
    // emission values come back when the object disables.
    public sealed class MainMenuAmbience : MonoBehaviour
    {
        [Header("Camera drift")]
        public Camera MenuCamera;
        public bool CameraDrift;
        /// <summary>
        /// Metres per axis in camera space, because LateUpdate rotates the position offset by the
        /// camera rotation before adding it.
        /// </summary>
        public Vector3 DriftAmplitude = new Vector3(0.35f, 0.12f, 0.25f);
        [Tooltip("Yaw / pitch sway in degrees.")]
        public Vector2 DriftAngles = new Vector2(1.2f, 0.5f);
        /// <summary>
        /// Seconds for the base phase to complete one cycle; LateUpdate uses at least 4.
        /// </summary>
        public float DriftPeriod = 24f;

        public Transform Ball;
        public TrailRenderer BallTrail;
        [Header("Ball")]
        public bool BallShots = true;
        [Tooltip("Inside the goal; its forward points from the pitch into the goal.")]
        public Transform ShotTarget;
        [Tooltip("Shots start inside this box (position = centre, localScale = size; y is snapped to the pitch).")]
        public Transform ShotArea;
        /// <summary>
        /// Half-ranges: x is sideways along ShotTarget.right and y is world-vertical. Only used
        /// when ShotTarget is set.
        /// </summary>
        public Vector2 TargetSpread = new Vector2(3.2f, 1.1f);
        public float BallRadius = 0.5f;
        /// <summary>
        /// Each Vector2 range below is a (min, max) pair drawn by Range. ShotDuration is flight
        /// seconds, and ShotArc is the peak lift in metres above the straight line to the target.
        /// </summary>
        public Vector2 ShotDuration = new Vector2(0.85f, 1.35f);
        public Vector2 ShotArc = new Vector2(0.8f, 3.5f);
        /// <summary>
        /// Seconds the ball sits still after growing in, before Kick.
        /// </summary>
        public Vector2 RestTime = new Vector2(1.2f, 2.6f);
        [Tooltip("Seconds between one ball disappearing and the next appearing.")]
        public Vector2 SpawnInterval = new Vector2(15f, 30f);
        [Tooltip("Delay before the first ball after the menu opens.")]
        public float FirstSpawnDelay = 4f;

        [Header("Goal")]
        [Tooltip("Same effect the arena plays on a goal (FootballGameManager.GoalExplosionVfxPrefab).")]
        public GameObject GoalExplosionPrefab;
        public float GoalExplosionScale = 3f;
        /// <summary>
        /// Shake strength falls linearly from 1 to 0 over these unscaled seconds and is squared
        /// before use.
        /// </summary>
        public float ShakeDuration = 1.0f;
        [Tooltip("Peak camera shake: metres of position, degrees of rotation.")]
        public float ShakePosition = 0.22f;
        public float ShakeAngle = 1.6f;

        [Header("Neon")]
        public Renderer[] GoalNeon;
        public Color GoalFlashColor = new Color(1f, 0.62f, 0.2f, 1f);
        /// <summary>
        /// Multiplier on GoalFlashColor at the peak of the flash.
        /// </summary>
        public float GoalFlashIntensity = 4f;
        public Renderer[] BreathingNeon;
        [Range(0f, 1f)]
        public float BreathAmount = 0.22f;
        /// <summary>
        /// Seconds per breath; UpdateNeon uses at least 0.5.
        /// </summary>
        public float BreathPeriod = 4.5f;

        [Header("Sky")]
        [Tooltip("Degrees per second; needs a skybox with _Rotation.")]
        public float SkyRotationSpeed = 0.5f;

        [Header("Embers")]
        public ParticleSystem Embers;

        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int SkyRotation = Shader.PropertyToID("_Rotation");

        /// <summary>
        /// States run in declaration order and loop back from Vanish to Hidden.
        /// </summary>
        enum BallState { Hidden, Appear, Rest, Flight, InNet, Vanish }
        BallState m_State;
        float m_StateTime;
        /// <summary>
        /// Never below 0.01, so the progress division in UpdateBall cannot divide by zero.
        /// </summary>
        float m_StateLength;
        float m_Arc;
        /// <summary>
        /// Signed sideways bow of the flight path in metres, drawn from -1.6 to 1.6 in Kick.
        /// </summary>
        float m_Curve;
        /// <summary>
        /// Kick origin during Flight. It is reassigned to the landing point for the InNet roll.
        /// </summary>
        Vector3 m_Start;
        Vector3 m_Target;
        Vector3 m_Spin;
        Vector3 m_LastOffset;
        Quaternion m_LastRotationOffset = Quaternion.identity;
        /// <summary>
        /// Camera position right after the offset was added. LateUpdate compares against it to tell
        /// whether anything else moved the camera since.
        /// </summary>
        Vector3 m_LastApplied;
        bool m_HasApplied;
        float m_ShakeUntil;
        /// <summary>
        /// Flash level from 0 to 1, set to 1 on a goal and decayed by 1.4 per second in UpdateNeon.
        /// </summary>
        float m_Flash;
        float m_NextNeon;
        /// <summary>
        /// Authored ball scale captured on enable; Appear and Vanish scale between zero and this.
        /// </summary>
        Vector3 m_BallScale = Vector3.one;
        MaterialPropertyBlock m_Block;
        /// <summary>
        /// One colour per material slot. Slots whose material lacks the emission property keep a
        /// zero colour.
        /// </summary>
        readonly Dictionary<Renderer, Color[]> m_BaseEmission = new Dictionary<Renderer, Color[]>();
        /// <summary>
        /// A renderer listed in both arrays lands in both sets, so it both breathes and flashes.
        /// </summary>
        readonly HashSet<Renderer> m_Flashing = new HashSet<Renderer>();
        readonly HashSet<Renderer> m_Breathing = new HashSet<Renderer>();
        Material m_OriginalSky;
        Material m_SkyCopy;
        float m_SkyBase;

        void OnEnable()
        {
            // Created once and reused across enables and renderers.
            if (m_Block == null) m_Block = new MaterialPropertyBlock();
            CacheNeon();
            if (Ball != null)
            {
                m_BallScale = Ball.localScale;
                // Starts the cycle hidden at zero scale, so no ball shows until the delay runs
                // out.
                Hide(FirstSpawnDelay);
            }
            if (SkyRotationSpeed != 0f && RenderSettings.skybox != null && RenderSettings.skybox.HasProperty(SkyRotation))
            {
                m_OriginalSky = RenderSettings.skybox;
                // Rotation is written to this copy so the shared skybox material is left
                // unchanged; OnDisable swaps the original back.
                m_SkyCopy = new Material(m_OriginalSky) { name = m_OriginalSky.name + " (menu)" };
                // Rotation continues from the skybox's authored angle rather than from zero.
                m_SkyBase = m_SkyCopy.GetFloat(SkyRotation);
                RenderSettings.skybox = m_SkyCopy;
            }
            if (Embers != null && !Embers.isPlaying) Embers.Play();
            // Prevents LateUpdate from subtracting an offset left over from before the last
            // disable.
            m_HasApplied = false;
        }

        void OnDisable()
        {
            if (m_OriginalSky != null)
            {
                RenderSettings.skybox = m_OriginalSky;
                // Destroyed only after the original is back in RenderSettings, so the skybox slot
                // never points at a destroyed material.
                Destroy(m_SkyCopy);
                m_OriginalSky = null;
            }
            // Returns the camera to the pose it had without drift or shake.
            RemoveCameraOffset();
            // Restore the emission the scene shipped with.
            foreach (KeyValuePair<Renderer, Color[]> entry in m_BaseEmission)
            {
                Renderer r = entry.Key;
                if (r == null) continue;
                // A null block clears the override on that material slot, so the renderer falls
                // back to its material's own emission; the cache itself is rebuilt by the next
                // OnEnable.
                for (int i = 0; i < entry.Value.Length; i++) r.SetPropertyBlock(null, i);
            }
        }

        void CacheNeon()
        {
            m_BaseEmission.Clear();
            m_Flashing.Clear();
            m_Breathing.Clear();
            if (GoalNeon != null)
            {
                foreach (Renderer r in GoalNeon)
                {
                    Cache(r, m_Flashing);
                }
            }
            if (BreathingNeon != null)
            {
                foreach (Renderer r in BreathingNeon)
                {
                    Cache(r, m_Breathing);
                }
            }
        }

        /// <summary>
        /// Registers a renderer only if at least one of its shared materials has the emission
        /// property; null renderers and renderers without it are ignored.
        /// </summary>
        void Cache(Renderer r, HashSet<Renderer> set)
        {
            if (r == null) return;
            Material[] mats = r.sharedMaterials;
            Color[] colors = new Color[mats.Length];
            bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && mats[i].HasProperty(EmissionColor))
                {
                    colors[i] = mats[i].GetColor(EmissionColor);
                    any = true;
                }
            }
            if (!any) return;
            m_BaseEmission[r] = colors;
            set.Add(r);
        }

        void Update()
        {
            // Clamping means a 0.5 s hitch advances the animation by only 0.1 s, so ball and flash
            // timers lag real time after stalls instead of jumping.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // With BallShots off, the ball stays frozen in whatever state and pose it had.
            if (BallShots && Ball != null) UpdateBall(dt);
            UpdateNeon(dt);
            if (m_SkyCopy != null)
            {
                // Computed from absolute time rather than accumulated. For example, base 30, speed
                // 0.5 and 700 s give 380, which wraps to 20.
                m_SkyCopy.SetFloat(
                    SkyRotation,
                    Mathf.Repeat(m_SkyBase + Time.unscaledTime * SkyRotationSpeed, 360f));
            }
        }

        float Range(Vector2 r) { return Random.Range(r.x, r.y); }

        // Project a point onto the pitch and lift the ball by its radius.
        Vector3 GroundPoint(Vector3 p)
        {
            RaycastHit hit;
            // Casts from 8 m above the point for 20 m, so ground between 8 m above and 12 m below
            // is found, using the shown layer mask and ignoring triggers. On a miss the point
            // keeps its own height.
            if (Physics.Raycast(p + Vector3.up * 8f, Vector3.down, out hit, 20f, ~4, QueryTriggerInteraction.Ignore))
                p.y = hit.point.y;
            return p + Vector3.up * BallRadius;
        }

        void Hide(float seconds)
        {
            // Hides by zero scale rather than deactivation, so the object stays active and
            // positioned.
            Ball.localScale = Vector3.zero;
            // Clearing and stopping the trail keeps a streak from being drawn between the old and
            // new spots.
            if (BallTrail != null) { BallTrail.Clear(); BallTrail.emitting = false; }
            SetState(BallState.Hidden, seconds);
        }

        void NextShot(bool first)
        {
            // Without ShotArea, shots start in a 10 by 8 m patch around this object.
            Vector3 size = ShotArea != null ? ShotArea.lossyScale : new Vector3(10f, 0f, 8f);
            // Uniform spot in the area's footprint. Height is ignored here and set by GroundPoint.
            Vector3 spot = new Vector3(Random.Range(-0.5f, 0.5f) * size.x, 0f, Random.Range(-0.5f, 0.5f) * size.z);
            Vector3 centre = ShotArea != null ? ShotArea.position : transform.position;
            // Only the area's yaw is used, so a tilted area still places spots on a horizontal
            // plane.
            Quaternion rot = ShotArea != null
                ? Quaternion.Euler(0f, ShotArea.eulerAngles.y, 0f)
                : Quaternion.identity;
            m_Start = GroundPoint(centre + rot * spot);
            Ball.position = m_Start;
            Ball.localScale = first ? m_BallScale : Vector3.zero;
            if (BallTrail != null) { BallTrail.Clear(); BallTrail.emitting = false; }
            // A non-first shot starts at zero scale and grows in during the 0.35 s Appear state.
            SetState(first ? BallState.Rest : BallState.Appear, first ? 1.5f : 0.35f);
        }

        void SetState(BallState state, float length)
        {
            m_State = state;
            m_StateTime = 0f;
            m_StateLength = Mathf.Max(0.01f, length);
        }

        void UpdateBall(float dt)
        {
            m_StateTime += dt;
            // Normalised progress; each state ends on the frame t reaches 1.
            float t = Mathf.Clamp01(m_StateTime / m_StateLength);

            switch (m_State)
            {
                case BallState.Hidden:
                    if (t >= 1f) NextShot(false);
                    break;
                case BallState.Appear:
                    Ball.localScale = m_BallScale * Mathf.SmoothStep(0f, 1f, t);
                    if (t >= 1f) SetState(BallState.Rest, Range(RestTime));
                    break;
                case BallState.Rest:
                    if (t >= 1f) Kick();
                    break;
                case BallState.Flight:
                    {
                        // The path is a straight lerp plus a 4t(1-t) lift peaking at m_Arc at t =
                        // 0.5, plus a sin(πt) sideways bow. Both are zero at the ends, so the ball
                        // lands exactly on m_Target. With m_Arc 2 at t = 0.25, the lift is
                        // 2·4·0.25·0.75 = 1.5 m.
                        Vector3 along = Vector3.Lerp(m_Start, m_Target, t);
                        // Horizontal perpendicular to the shot direction, giving the sideways axis
                        // for the bow.
                        Vector3 right = Vector3.Cross(Vector3.up, (m_Target - m_Start).normalized);
                        Ball.position = along + Vector3.up * (m_Arc * 4f * t * (1f - t)) + right * (m_Curve * Mathf.Sin(t * Mathf.PI));
                        Ball.Rotate(m_Spin * dt, Space.World);
                        if (t >= 1f)
                        {
                            m_Flash = 1f;
                            Explode(Ball.position);
                            if (BallTrail != null) BallTrail.emitting = false;
                            // The landing point becomes the start of the roll into the net.
                            m_Start = Ball.position;
                            SetState(BallState.InNet, 0.55f);
                        }
                        break;
                    }
                case BallState.InNet:
                    {
                        Vector3 push = ShotTarget != null ? ShotTarget.forward * 1.6f : Vector3.zero;
                        // The end point is recomputed every frame: 1.6 m along ShotTarget's
                        // forward, snapped to the ground, so the ball settles from goal height
                        // down to the pitch.
                        Vector3 end = GroundPoint(m_Start + push);
                        // Ease-out 1-(1-t)²; at t = 0.5 the ball has covered 0.75 of the roll.
                        Ball.position = Vector3.Lerp(m_Start, end, 1f - (1f - t) * (1f - t));
                        // Spin rate falls linearly to zero as the roll ends.
                        Ball.Rotate(m_Spin * (dt * (1f - t)), Space.World);
                        if (t >= 1f) SetState(BallState.Vanish, 0.45f);
                        break;
                    }
                case BallState.Vanish:
                    Ball.localScale = m_BallScale * (1f - Mathf.SmoothStep(0f, 1f, t));
                    // Restarts the cycle with a random wait from SpawnInterval.
                    if (t >= 1f) Hide(Range(SpawnInterval));
                    break;
            }
        }

        void Explode(Vector3 position)
        {
            // Shake is armed even when no explosion prefab is set.
            m_ShakeUntil = Time.unscaledTime + ShakeDuration;
            if (GoalExplosionPrefab == null) return;
            Quaternion rot = Quaternion.identity;
            if (MenuCamera != null)
            {
                Vector3 d = Vector3.ProjectOnPlane(MenuCamera.transform.position - position, Vector3.up);
                // Faces the effect away from the camera on the horizontal plane. Skipped when the
                // camera is almost straight above the point.
                if (d.sqrMagnitude > 0.001f) rot = Quaternion.LookRotation(-d.normalized, Vector3.up);
            }
            GameObject vfx = Instantiate(GoalExplosionPrefab, position, rot);
            // Multiplies the prefab's own scale rather than replacing it.
            vfx.transform.localScale *= GoalExplosionScale;
            Destroy(vfx, 8f);
        }

        void Kick()
        {
            // Without ShotTarget, the ball aims 20 m along world forward with no spread.
            Vector3 aim = ShotTarget != null ? ShotTarget.position : m_Start + Vector3.forward * 20f;
            if (ShotTarget != null)
                aim += ShotTarget.right * Random.Range(-TargetSpread.x, TargetSpread.x) + Vector3.up * Random.Range(-TargetSpread.y, TargetSpread.y);
            m_Target = aim;
            m_Arc = Range(ShotArc);
            m_Curve = Random.Range(-1.6f, 1.6f);
            Vector3 dir = (m_Target - m_Start).normalized;
            // Main spin of 500 to 900 degrees per second about the horizontal axis across the
            // shot, plus a yaw spin of opposite sign to the curve. For example, m_Curve 1 gives
            // -120 degrees per second about up.
            m_Spin = Vector3.Cross(Vector3.up, dir) * Random.Range(500f, 900f) + Vector3.up * m_Curve * -120f;
            if (BallTrail != null)
            {
                BallTrail.Clear();
                BallTrail.emitting = true;
            }
            SetState(BallState.Flight, Range(ShotDuration));
        }

        void UpdateNeon(float dt)
        {
            // Decays every frame, even when the write below is skipped; from 1 it reaches 0 in
            // about 0.71 s.
            m_Flash = Mathf.Max(0f, m_Flash - dt * 1.4f);
            // Per-material property blocks are a managed read+write on the renderer, so
            // refresh at ~30 Hz; the pulse itself is slow enough to not need frame-rate updates.
            if (Time.unscaledTime < m_NextNeon || m_BaseEmission.Count == 0) return;
            m_NextNeon = Time.unscaledTime + 1f / 30f;
            // A sine multiplier around 1 with BreathAmount as its swing.
            float breath = 1f + BreathAmount * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / Mathf.Max(0.5f, BreathPeriod));
            // Squaring makes the flash fade fast: at m_Flash 0.5 the added term is a quarter of
            // its peak.
            float flash = m_Flash * m_Flash;
            foreach (KeyValuePair<Renderer, Color[]> entry in m_BaseEmission)
            {
                Renderer r = entry.Key;
                if (r == null) continue;
                float scale = m_Breathing.Contains(r) ? breath : 1f;
                bool add = flash > 0f && m_Flashing.Contains(r);
                Color[] cols = entry.Value;
                for (int i = 0; i < cols.Length; i++)
                {
                    Color c = cols[i] * scale;
                    if (add) c += GoalFlashColor * (GoalFlashIntensity * flash);
                    // Reading the slot's block first keeps any other properties already set on it.
                    r.GetPropertyBlock(m_Block, i);
                    m_Block.SetColor(EmissionColor, c);
                    r.SetPropertyBlock(m_Block, i);
                }
            }
        }

        void LateUpdate()
        {
            if (MenuCamera == null) return;
            Transform cam = MenuCamera.transform;

            // Drift pauses while the character editor is open, but goal shake still plays.
            bool editorOpen = PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen;
            // Linear from 1 at the goal down to 0 at m_ShakeUntil.
            float shake = Time.unscaledTime < m_ShakeUntil
                ? (m_ShakeUntil - Time.unscaledTime) / Mathf.Max(0.01f, ShakeDuration)
                : 0f;
            bool drift = CameraDrift && !editorOpen;

            // The camera got its own pose this frame; ours goes on top and is undone
            // before the next one.
            if (m_HasApplied)
            {
                // Undo only if the camera is still within 1e-4 m of where it was left, meaning
                // nothing repositioned it since the last frame.
                if ((cam.position - m_LastApplied).sqrMagnitude < 1e-8f)
                {
                    cam.position -= m_LastOffset;
                    cam.rotation = cam.rotation * Quaternion.Inverse(m_LastRotationOffset);
                }
                // else: someone else moved the camera this frame - drop the stale offset.
            }
            m_HasApplied = false;

            // With nothing to add, the camera is left at its own pose.
            if (!drift && shake <= 0f) return;

            Vector3 pos = Vector3.zero;
            Vector3 ang = Vector3.zero;
            if (drift)
            {
                // Cheap Lissajous of sines per channel.
                float ph = Time.unscaledTime * Mathf.PI * 2f / Mathf.Max(4f, DriftPeriod);
                // Different frequency multipliers and phase offsets per channel keep the motion
                // from visibly repeating in step.
                pos = new Vector3(
                    Mathf.Sin(ph) * DriftAmplitude.x,
                    Mathf.Sin(ph * 1.7f + 1.1f) * DriftAmplitude.y,
                    Mathf.Sin(ph * 0.6f + 2.3f) * DriftAmplitude.z);
                ang = new Vector3(
                    Mathf.Sin(ph * 1.3f + 0.4f) * DriftAngles.y,
                    Mathf.Sin(ph * 0.8f) * DriftAngles.x,
                    0f);
            }
            if (shake > 0f)
            {
                float s = shake * shake;
                float t = Time.unscaledTime * 28f;
                // Noise is sampled 28 units per second and centred by subtracting 0.5, then
                // doubled. The offset therefore ranges roughly ±ShakePosition times the squared
                // strength.
                pos += new Vector3(Mathf.PerlinNoise(t, 0.1f) - 0.5f, Mathf.PerlinNoise(0.3f, t) - 0.5f, 0f)
                    * (2f * ShakePosition * s);
                ang += new Vector3(Mathf.PerlinNoise(t, 0.7f) - 0.5f, Mathf.PerlinNoise(0.9f, t) - 0.5f, Mathf.PerlinNoise(t, t) - 0.5f)
                    * (2f * ShakeAngle * s);
            }

            // Rotated into camera space, and the rotation offset is multiplied on the right, so
            // both act along the camera's local axes.
            m_LastOffset = cam.rotation * pos;
            m_LastRotationOffset = Quaternion.Euler(ang);
            cam.position += m_LastOffset;
            cam.rotation = cam.rotation * m_LastRotationOffset;
            m_LastApplied = cam.position;
            m_HasApplied = true;
        }

        void RemoveCameraOffset()
        {
            // Undoes the last offset without checking whether the camera moved meanwhile; returns
            // early when nothing is applied.
            if (!m_HasApplied || MenuCamera == null) return;
            Transform cam = MenuCamera.transform;
            cam.position = cam.position - m_LastOffset;
            cam.rotation = cam.rotation * Quaternion.Inverse(m_LastRotationOffset);
            m_HasApplied = false;
        }
    }
}
