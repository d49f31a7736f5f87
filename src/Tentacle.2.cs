using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace FogMod
{
    /// <summary>
    /// A black tentacle that hunts the most isolated player, drags them off along a route,
    /// and retracts afterwards. Master client decides, everyone sees it.
    /// </summary>
    internal sealed class Tentacle : MonoBehaviour
    {
        private enum State { Idle, Stalk, Grab, Retract }

        private const byte EventStalk = 153;
        private const byte EventGrab = 154;
        private const byte EventRelease = 155;
        private const byte EventTip = 156;
        private const byte EventHiss = 157;

        // Not part of the config on purpose: these change how it behaves.
        private const float HissCooldown = 1f;
        private const float ReachLength = 12f;
        private const float RetractSeconds = 1.5f;
        private const float CoilSeconds = 0.6f;
        private const float GrabDistance = 1.1f;
        private const float MaxStalkSeconds = 90f;
        private const float BaseMinDistance = 25f;   // how far from every player it wakes up
        private const float LockDistance = 20f;      // one-way lock: once this close to a player it never switches targets
        private const float RetargetInterval = 1f;   // while not locked: how often the isolation scan runs
        private const float NearPlayerDistance = 15f;
        private const float TravelSpeed = 6f;
        private const float StrikeDistance = 2.5f;
        private const float StrikeVisibleRange = 6f;
        private const float StrikeCreepSeconds = 3f;
        private const float StrikeWindup = 0.8f;
        private const float StrikeDuration = 1.2f;
        private const float StrikeCooldown = 2.5f;
        private const float TipSendInterval = 0.1f;
        private const float TrailSpacing = 0.4f;
        private const float TipRadius = 0.15f;
        private const int LinePoints = 48;

        // Flashlight makes it hiss then pulls back when lit from the front in close range.
        private const float LightRange = 4.5f;
        private const float LightGiveUpSeconds = 2.5f;
        private const float LightReleaseSeconds = 2f;
        private const float RetreatSpeed = 7f;

        private static Tentacle instance;
        private static bool eventsRegistered;

        private State state = State.Idle;
        private PlayerAvatar victim;
        private float stateTime;
        private Vector3 tip;
        private Vector3 shownTip;
        private readonly List<Vector3> path = new List<Vector3>();     // drag route for the victim
        private readonly List<Vector3> trail = new List<Vector3>();    // where the tip has been, oldest first
        private readonly List<Vector3> retractShape = new List<Vector3>();
        private float twitchStart = -10f;
        private float strikeStart = -10f;
        private float hissStart = -10f;
        private float retreatUntil = -10f;
        private float lastLit = -10f;
        private readonly List<Vector3> shape = new List<Vector3>();    // head first, tail last, rebuilt every frame
        private float visualAggression;
        private readonly Dictionary<PhysGrabObject, float> smashed = new Dictionary<PhysGrabObject, float>();
        private float nextTwitch;       // next jolt along the arm
        private float twitchCenter;
        private Vector3 twitchOffset;
        private float aggression;       // 0..1, how effectively it punishes running. Rises every time it gets away.
        private float nextAttack;       // master client: when the next hunt may start
        private bool lunging;            // master client: victim is running, close in now
        private bool locked;             // master client: this one has been chosen, nobody else is targeted
        private Vector3 progressPosition; // master client: where the tip last was when progress was checked
        private float progressTime;       // master client: when it last moved
        private float nextDebugLog;
        private float nextRetarget;     // only while not locked
        private bool strikeAimed;
        private Vector3 strikePoint;
        private float creepTime;
        private float nextStrike;
        private float runningTimer;
        private float lastDistance;

        private float nextTipSend;
        private float litTimer;
        private float nextHiss;
        private List<Vector3> route;            // route from the tip to the target, refreshed now and then
        private float nextRoute;
        private int pathIndex;
        private float nextJolt;
        private float rescueTimer;

        private LineRenderer line;
        private SoundVoice ambientVoice;
        private SoundVoice dragVoice;

        internal static void Create()
        {
            if ((Object)instance != (Object)null) return;
            instance = new GameObject("FogMod Tentacle").AddComponent<Tentacle>();
        }

        private void Awake()
        {
            if (!eventsRegistered && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                eventsRegistered = true;
            }

            line = gameObject.AddComponent<LineRenderer>();
            line.positionCount = 0;
            line.numCapVertices = 8;
            line.numCornerVertices = 6;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.18f), new Keyframe(TipRadius, 0.32f), new Keyframe(1f, 0.75f));
            line.widthMultiplier = Plugin.Thickness.Value;
            line.material = CreateMaterial();

            ambientVoice = new SoundVoice(transform, "Ambient", SoundLibrary.Ambient, 4f, 60f, 0.8f, 0.3f, 2.5f);
            ambientVoice.AddLowPass(Plugin.AmbientLowPass.Value, 1.8f);
            dragVoice = new SoundVoice(transform, "Drag", SoundLibrary.Drag, 3f, 40f, 0.25f, 0f, 0f);

            nextAttack = Time.time + Random.Range(Plugin.FirstDelayMin.Value, Plugin.FirstDelayMax.Value);
        }

        private void OnDestroy()
        {
            if ((Object)instance == (Object)this) instance = null;
        }

        private static Material CreateMaterial()
        {
            var mat = new Material(
                Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Sprites/Default"));
            mat.color = Plugin.TentacleColor.Value;

            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.75f);

            return mat;
        }

        private static bool CanTarget(PlayerAvatar player)
        {
            return player != null && !player.isDisabled && !player.deadSet && player.tumble != null;
        }

        private static Vector3 BodyCenter(PlayerAvatar player)
        {
            return player.tumble != null && player.tumble.isTumbling
                ? player.tumble.transform.position
                : player.transform.position + Vector3.up * 0.8f;
        }

        private void Update()
        {
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            if (master)
            {
                if (state == State.Idle && Time.time >= nextAttack)
                {
                    TryAttack();
                }
                else if (state == State.Stalk)
                {
                    StalkLogic();
                }
                else if (state == State.Grab)
                {
                    GrabLightLogic();
                }
            }

            Draw();
        }

        // Master client only: after a cooldown, start the hunt on the most isolated player.
        private void TryAttack()
        {
            // The cooldown is rescheduled before any early return, so a failed attempt (wrong game
            // state, no target, no far point) also waits a full cooldown. At aggression 1 the
            // cooldown is halved.
            nextAttack = Time.time + Random.Range(Plugin.CooldownMin.Value, Plugin.CooldownMax.Value) * (1f - 0.5f * aggression);

            if (GameDirector.instance.currentState != GameDirector.gameState.Main) return;

            PlayerAvatar target = MostIsolated();
            if (target == null) return;

            var others = new List<Vector3>();
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player != null && !player.isDisabled) others.Add(player.transform.position);
            }

            Vector3? point = TentaclePath.FarPoint(others, BaseMinDistance);
            if (point == null) return;

            Plugin.Log.LogInfo("Tentakeln vaknar " +
                Mathf.RoundToInt(Vector3.Distance(point.Value, target.transform.position)) +
                " m bort och jagar " + target.playerName + ".");
            // The drag route is sent empty here; clients get the real route with the grab event.
            // The start point is flattened into three floats and read back as the first
            // unflattened point.
            Send(EventStalk, new object[] { target.photonView.ViewID, new float[0], Flatten(point.Value), aggression });
            OnStalk(target, new List<Vector3>(), point.Value, aggression);
        }

        // Master client only: the player who is farthest from everyone else.
        private static PlayerAvatar MostIsolated()
        {
            PlayerAvatar chosen = null;
            float bestGap = -1f;

            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                // Players with no drag route from their position are skipped, so a grab never
                // starts without a way to drag them.
                if (!CanTarget(player) || TentaclePath.Build(player.transform.position) == null) continue;

                // A lone player keeps float.MaxValue and so always wins over anyone with company.
                float gap = float.MaxValue;
                foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
                {
                    if (other == player || other == null || other.isDisabled) continue;
                    gap = Mathf.Min(gap, Vector3.Distance(other.transform.position, player.transform.position));
                }
                // Strict comparison: on a tie the player listed first keeps the choice.
                if (gap > bestGap)
                {
                    bestGap = gap;
                    chosen = player;
                }
            }

            return chosen;
        }

        // Master client only: close in on the victim, lunge when they start running, drag them off when reached.
        private void StalkLogic()
        {
            if (!CanTarget(victim))
            {
                SendRelease();
                return;
            }
            if (Time.time - stateTime > MaxStalkSeconds)
            {
                SendRelease(evaded: true);
                return;
            }

            // While not locked: re-run the isolation scan now and then. Once the tip gets within
            // LockDistance of the target, it is locked and no longer switches.
            if (!locked)
            {
                if (Time.time >= nextRetarget)
                {
                    nextRetarget = Time.time + RetargetInterval;
                    PlayerAvatar best = MostIsolated();
                    if (best != null && best != victim)
                    {
                        Plugin.Log.LogInfo("Tentakeln byter mål till " + best.playerName + ".");
                        victim = best;
                        lastDistance = Vector3.Distance(tip, BodyCenter(victim));
                    }
                }

                // Locking is one-way for the rest of the hunt; OnStalk is the only place that
                // clears it.
                if (Vector3.Distance(tip, BodyCenter(victim)) <= LockDistance)
                {
                    locked = true;
                    Plugin.Log.LogInfo("Tentakeln har låst " + victim.playerName + ".");
                }
            }

            float charge = Time.time - strikeStart;
            bool winding = charge < StrikeWindup;
            bool striking = !winding && charge < StrikeWindup + StrikeDuration;

            float distance = Vector3.Distance(tip, BodyCenter(victim));
            if (Time.time >= nextDebugLog)
            {
                nextDebugLog = Time.time + 5f;
                Plugin.Log.LogInfo("Tentakeln: " + distance.ToString("0.0") + " m från " + victim.playerName +
                    ", låst " + locked + ", ilska " + aggression.ToString("0.00") + ".");
            }

            // it kept turning up at the same place without landing - look again from where it is
            if (!striking && !winding && Time.time - lastLit >= 1f) Unstick(BodyCenter(victim));

            if (!striking && IsLit(4f))
            {
                if (winding)
                {
                    // Pushing strikeStart back by windup plus duration makes both winding and
                    // striking false from next frame, the same reset used when a strike misses.
                    strikeStart = Time.time - StrikeWindup - StrikeDuration; // interrupted; start the windup over later
                    creepTime = 0f;
                    winding = false;
                    Plugin.Log.LogInfo("Hugget avbröts: ficklampa.");
                }
                Hiss();
                lastLit = Time.time;
                litTimer += Time.deltaTime;
                lunging = false;
                // The time under light needed to give up doubles as aggression goes from 0 to 1
                // (2.5 s to 5 s); the timer is never reset during a hunt, so it accumulates across
                // separate exposures.
                if (litTimer >= LightGiveUpSeconds * (1f + aggression))
                {
                    Plugin.Log.LogInfo("Tentakeln gav upp: ficklampa.");
                    SendRelease(evaded: true);
                    return;
                }
            }

            // Pulls back for up to one second after being lit, shortened by aggression (at 1 only
            // 0.4 s), and for the whole window set by Hiss; a strike already under way is never
            // interrupted.
            if (!striking && (Time.time - lastLit < 1f - CoilSeconds * aggression || Time.time < retreatUntil))
            {
                Retreat();
            }
            else
            {
                Advance();
            }

            // Reaching the victim hands over to the drag; the route is rebuilt from the victim's
            // current position, falling back to the stored path (which is empty for a hunt started
            // by TryAttack).
            if (Vector3.Distance(tip, BodyCenter(victim)) <= GrabDistance)
            {
                // drag route from where the victim is now; fall back to the stored one
                List<Vector3> dragRoute = TentaclePath.Build(victim.transform.position) ?? new List<Vector3>(path);
                Plugin.Log.LogInfo("Tentakeln tar " + victim.playerName + " (ilska " + aggression.ToString("0.00") + ").");
                // Anger is captured before aggression is cleared so the grab still plays and drags
                // at the level reached during the hunt; a successful grab resets aggression, while
                // every evasion raises it.
                float anger = aggression;
                aggression = 0f;
                Send(EventGrab, new object[] { victim.photonView.ViewID, Flatten(dragRoute), anger });
                OnGrab(victim, dragRoute, anger);
            }
            else if (Time.time >= nextTipSend)
            {
                nextTipSend = Time.time + TipSendInterval;
                // Tip updates are unreliable and throttled to ten per second; remote clients
                // smooth them with a lerp in Draw, so a lost packet only delays the visual.
                Send(EventTip, new float[]
                {
                    tip.x, tip.y, tip.z, visualAggression
                }, reliable: false);
            }
        }

        private void Advance()
        {
            Vector3 victimBody = BodyCenter(victim);
            float distance = Vector3.Distance(tip, victimBody);

            // it only counts as creeping when it is doing so at someone it is locked on to; idling around
            // the map waiting for its target does not count
            if (locked && distance <= StrikeVisibleRange) creepTime += Time.deltaTime;

            float sinceStrike = Time.time - strikeStart;

            // A strike needs all of: locked, within 2.5 m, previous strike finished, cooldown
            // passed, enough creep time near the victim (3 s, down to 1.5 s at full aggression),
            // and a clear line for the tip.
            if (locked && distance <= StrikeDistance && sinceStrike > StrikeWindup + StrikeDuration
                && Time.time >= nextStrike && creepTime >= StrikeCreepSeconds * (1f - 0.5f * aggression)
                && TentaclePath.Passable(tip, victimBody, TipRadius))
            {
                strikeStart = Time.time;
                sinceStrike = 0f;
                strikeAimed = false;
                nextStrike = Time.time + StrikeWindup + StrikeDuration + StrikeCooldown * (1f - 0.5f * aggression);
                Hiss();
                Plugin.Log.LogInfo("Tentakeln laddar ett hugg.");
            }

            if (sinceStrike < StrikeWindup)
            {
                // charging: pull back slightly, visual tell, easy to see and react to
                MoveTip(tip + (tip - victimBody).normalized, StrikeDuration * Time.deltaTime);
                lastDistance = distance;
                return;
            }

            if (sinceStrike < StrikeWindup + StrikeDuration)
            {
                if (!strikeAimed)
                {
                    strikeAimed = true;
                    // Aimed once per strike, 0.8 m past where the body was at that moment, so a
                    // player who steps aside makes it miss.
                    strikePoint = victimBody + (victimBody - tip).normalized * 0.8f;
                }
                MoveTip(strikePoint,
                    Plugin.LungeSpeed.Value * 1.4f * (1f + 0.3f * aggression) * Time.deltaTime);
                // Reaching the aimed point ends the strike early and counts as a miss; creep time
                // is reset so the next strike needs the full approach again.
                if (Vector3.Distance(tip, strikePoint) < 0.2f)
                {
                    strikeStart = Time.time - StrikeWindup - StrikeDuration;
                    creepTime = 0f;
                    Plugin.Log.LogInfo("Tentakeln missade hugget.");
                }
                lastDistance = distance;
                return;
            }

            // not locked and nowhere near anyone: travel towards the target
            if (!locked && NearestPlayerDistance(tip) > NearPlayerDistance)
            {
                MoveTip(Steer(victimBody), TravelSpeed * (1f + 0.5f * aggression) * Time.deltaTime);
                lastDistance = distance;
                return;
            }

            if (!lunging && locked)
            {
                // Rate of change of distance in metres per second; the floor on deltaTime keeps a
                // zero-length frame from dividing by zero.
                float gain = (distance - lastDistance) / Mathf.Max(Time.deltaTime, 0.0001f);
                // A victim counts as running when sprinting or when the distance to the tip grows
                // faster than 1.5 m/s; any frame without either resets the timer, so it must be
                // continuous.
                runningTimer = (victim.isSprinting || gain > RetractSeconds) ? runningTimer + Time.deltaTime : 0f;
                // At aggression 0 this needs 0.25 s of running; at aggression 1 it needs 0.25 *
                // 0.4 = 0.1 s.
                if (runningTimer > 0.25f * (1f - CoilSeconds * aggression))
                {
                    lunging = true;
                    Plugin.Log.LogInfo("Tentakeln gör ett utfall.");
                }
            }
            lastDistance = distance;

            // it gets pushier the longer a chase drags on: a hunt that has gone a while speeds up a bit
            float past = 1f + 0.5f * Mathf.Clamp01((Time.time - stateTime) / 30f);
            float speed = lunging
                ? Plugin.LungeSpeed.Value * (1f + 0.3f * aggression)
                : Plugin.StalkSpeed.Value * (1f + RetractSeconds * aggression) * past;
            MoveTip(Steer(victimBody), speed * Time.deltaTime);
        }

        private static float NearestPlayerDistance(Vector3 position)
        {
            float nearest = float.MaxValue;
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player != null && !player.isDisabled) nearest = Mathf.Min(nearest, Vector3.Distance(position, BodyCenter(player)));
            }
            return nearest;
        }

        // Heads straight for the target when the way is clear, otherwise along a route around obstacles.
        private Vector3 Steer(Vector3 target)
        {
            // Straight line when the tip fits through; the route is only rebuilt every half
            // second.
            if (TentaclePath.Passable(tip, target, TipRadius)) return target;

            if (route == null || Time.time >= nextRoute)
            {
                route = TentaclePath.Route(tip, target);
                nextRoute = Time.time + 0.5f;
            }

            // as close to the target as it can see; otherwise around towards it
            for (int i = route.Count - 1; i >= 0; i--)
            {
                if (TentaclePath.Passable(tip, route[i], TipRadius)) return route[i];
            }
            return route.Count > 0 ? route[0] : target;
        }

        // The tip never goes through a wall; it slides along it instead.
        private void MoveTip(Vector3 towards, float step)
        {
            Vector3 delta = towards - tip;
            // Nothing to do for targets under one centimetre away, which also avoids normalising a
            // near-zero vector.
            if (delta.sqrMagnitude < 0.0001f) return;

            Vector3 dir = delta.normalized;
            step = Mathf.Min(step, delta.magnitude);

            // it breaks whatever is in the way
            SmashAlong(tip, dir, step, lunging || Time.time - strikeStart < StrikeWindup + StrikeDuration);

            if (Physics.SphereCast(tip, TipRadius, dir, out RaycastHit hit, step,
                    TentaclePath.WallMask, QueryTriggerInteraction.Ignore))
            {
                // Stops 5 cm short of the hit so the next cast does not start inside the wall.
                float before = Mathf.Max(0f, hit.distance - 0.05f);
                tip += dir * before;

                // slide along the wall if there is still somewhere to go
                Vector3 slide = Vector3.ProjectOnPlane(dir, hit.normal);
                float rest = step - before;
                if (slide.sqrMagnitude > 0.0001f && rest > 0f)
                {
                    slide.Normalize();
                    // The slide is only taken if the whole remaining distance is clear; otherwise
                    // the tip stays against the wall this frame.
                    if (!Physics.SphereCast(tip, TipRadius, slide, out _, rest,
                            TentaclePath.WallMask, QueryTriggerInteraction.Ignore))
                    {
                        tip += slide * rest;
                    }
                }
            }
            else
            {
                tip += dir * step;
            }

            ExtendTrail(tip);
        }

        // If the tip has not made real progress for a while, jump to the first point on a fresh route
        // that is more than a metre away.
        private void Unstick(Vector3 target)
        {
            // Any movement over 0.3 m resets the stuck timer.
            if (Vector3.Distance(tip, progressPosition) > 0.3f)
            {
                progressPosition = tip;
                progressTime = Time.time;
                return;
            }

            // not stuck long enough yet, or someone is close - keep waiting
            if (Time.time - progressTime < 2f || NearestPlayerDistance(tip) < 8f) return;

            route = TentaclePath.Route(tip, target);
            nextRoute = Time.time + 0.5f;
            foreach (Vector3 point in route)
            {
                // Route points within a metre are skipped so the jump actually gets it somewhere;
                // if none qualifies the tip stays put but the timer is still reset.
                if (Vector3.Distance(point, tip) <= 1f) continue;

                Plugin.Log.LogInfo("Tentakeln fastnade vid " + tip + ", hoppar till " + point + ".");
                tip = point;
                ExtendTrail(tip);
                break;
            }

            progressPosition = tip;
            progressTime = Time.time;
        }

        // It breaks what gets in its way. Doors are joints, props are rigidbodies.
        private void SmashAlong(Vector3 from, Vector3 dir, float distance, bool heavy)
        {
            if (!Plugin.SmashObjects.Value) return;

            foreach (RaycastHit hit in Physics.SphereCastAll(from, TipRadius + 0.2f, dir,
                         distance + 0.3f, TentaclePath.SmashMask, QueryTriggerInteraction.Ignore))
            {
                // A sweep that starts overlapping a collider reports a zero hit point, so the cast
                // origin is used instead.
                Smash(hit.collider, hit.point == Vector3.zero ? from : hit.point, dir, heavy);
            }
        }

        // Close to the victim it does not limit itself to what it is pushing towards; anything in the way
        // gets hit.
        private void SmashAround(Vector3 center, float radius, Vector3 dir)
        {
            if (!Plugin.SmashObjects.Value) return;

            foreach (Collider collider in Physics.OverlapSphere(center, radius,
                         TentaclePath.SmashMask, QueryTriggerInteraction.Ignore))
            {
                Smash(collider, collider.ClosestPoint(center), dir, heavy: false);
            }
        }

        private void Smash(Collider collider, Vector3 point, Vector3 dir, bool heavy)
        {
            PhysGrabHinge hinge = collider.GetComponentInParent<PhysGrabHinge>();
            // Hinges already broken or dead are left alone so a door is only broken once.
            if (hinge != null && !hinge.broken && !hinge.dead)
            {
                // same call the game uses when a door or drawer is yanked hard enough
                if (hinge.joint != null) Destroy(hinge.joint);
                hinge.broken = true;
                hinge.HingeBreakImpulse();
                hinge.physGrabObject.rb.AddForce(dir * 8f + Vector3.up * 2f, ForceMode.VelocityChange);
                Plugin.Log.LogInfo("Tentakeln slog sönder en dörr.");
                return;
            }

            var prop = collider.GetComponentInParent<PhysGrabObject>();
            if (prop == null || prop.isPlayer || prop.rb == null) return;

            // once per object for a short while, or the same prop gets the force applied every frame it is in range
            float expiry;
            // Each prop is hit at most once per 0.6 s; entries are never removed, only
            // overwritten.
            if (smashed.TryGetValue(prop, out expiry) && Time.time < expiry) return;
            smashed[prop] = Time.time + CoilSeconds;

            prop.rb.AddForce(dir * (heavy ? 7f : 4f) + Vector3.up * 2f, ForceMode.VelocityChange);
            prop.rb.AddTorque(Random.onUnitSphere * 5f, ForceMode.VelocityChange);

            if (prop.impactDetector != null)
            {
                if (heavy) prop.impactDetector.BreakHeavy(point, false, 0f);
                else prop.impactDetector.BreakMedium(point, false);
            }
        }

        // Pulled back along its own trail.
        private void Retreat()
        {
            // Retreat is fastest just after a hiss and eases off over the retreat window; the
            // divisor is kept at least 0.1 s to avoid dividing by zero.
            float windup = Mathf.Clamp01((Time.time - hissStart) / Mathf.Max(TipSendInterval, retreatUntil - hissStart));
            // Pull runs from 1.0 right after the hiss down to 0.2 at the end of the window.
            float pull = 0.2f + StrikeWindup * (1f - windup) * (1f - windup);
            float budget = RetreatSpeed * pull * (1f - 0.5f * aggression) * Time.deltaTime;
            // Walks back along the trail, consuming whole segments while the budget lasts; the
            // oldest point is never removed, so the tip never retracts past where it woke.
            while (budget > 0f && trail.Count > 1)
            {
                Vector3 home = trail[trail.Count - 1];
                float gap = Vector3.Distance(tip, home);
                if (gap > budget)
                {
                    tip = Vector3.MoveTowards(tip, home, budget);
                    break;
                }
                tip = home;
                budget -= gap;
                trail.RemoveAt(trail.Count - 1);
            }
        }

        private void GrabLightLogic()
        {
            if (IsLit(4f))
            {
                Hiss();
                // During a grab light is cumulative too: two seconds in total makes it let go.
                litTimer += Time.deltaTime;
                if (litTimer >= LightReleaseSeconds)
                {
                    Plugin.Log.LogInfo("Tentakeln släppte: ficklampa.");
                    SendRelease(evaded: true);
                }
            }
        }

        private void Hiss()
        {
            // Needs a drawn shape to place the sound; the cooldown is at least the sound length
            // plus 0.3 s so hisses never overlap.
            if (Time.time < nextHiss || shape.Count == 0) return;
            float length = TentacleSounds.HissLength;
            nextHiss = Time.time + Mathf.Max(HissCooldown, length + 0.3f);
            hissStart = Time.time;
            // Higher aggression shortens the retreat after a hiss (to 40% at aggression 1).
            retreatUntil = Time.time + length * (1f - CoilSeconds * aggression);

            Vector3 point = shape[0];
            Send(EventHiss, Flatten(point));
            TentacleSounds.PlayHiss(point);
        }

        private bool IsLit(float length)
        {
            // Only the first few metres from the head (shape[0]) are tested, in half-metre steps,
            // within 4.5 m of the light and 5 degrees beyond half its spot angle, with a clear
            // line.
            if (shape.Count < 2) return false;
            float total = TentaclePath.Length(shape);

            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                FlashlightController flashlight =
                    player != null && !player.isDisabled ? player.flashlightController : null;
                if (flashlight == null || !flashlight.LightActive || flashlight.spotlight == null) continue;

                Vector3 source = flashlight.spotlight.transform.position;
                Vector3 forward = flashlight.spotlight.transform.forward;
                float angle = flashlight.spotlight.spotAngle * 0.5f + 5f;

                for (float d = 0f; d <= Mathf.Min(length, total); d += 0.5f)
                {
                    Vector3 point = TentaclePath.Sample(shape, d);
                    Vector3 to = point - source;
                    if (to.magnitude > LightRange) continue;
                    if (Vector3.Angle(forward, to) > angle) continue;
                    if (!TentaclePath.Visible(source, point)) continue;
                    return true;
                }
            }
            return false;
        }

        // ---------- master client: drag collision ----------

        private void FixedUpdate()
        {
            if (state != State.Grab || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Ends the drag on a lost victim, timeout, or running out of route; with an empty path
            // this releases on the first physics step.
            if (!CanTarget(victim) || Time.time - stateTime > Plugin.MaxDragSeconds.Value
                                   || pathIndex >= path.Count)
            {
                SendRelease();
                return;
            }

            PlayerTumble tumble = victim.tumble;

            // Enough players holding the victim for long enough frees them.
            int holding = tumble.physGrabObject.playerGrabbing.Count;
            // Resets as soon as fewer than the required players hold on, so the rescue needs 1.5 s
            // of uninterrupted holding.
            rescueTimer = holding >= Plugin.RescueGrabbers.Value ? rescueTimer + Time.fixedDeltaTime : 0f;
            if (rescueTimer >= RetractSeconds)
            {
                Plugin.Log.LogInfo("Tentakeln släppte: offret räddades.");
                SendRelease(evaded: true);
                return;
            }
            if (!tumble.isTumbling) tumble.TumbleRequest(true, false);

            // Tumble, fall damage and physics overrides are refreshed every step for short
            // durations so they lapse soon after the drag ends.
            tumble.TumbleOverrideTime(1f);
            victim.FallDamageResetSet(0.1f);
            tumble.physGrabObject.OverrideMass(1f, 0.1f);
            tumble.physGrabObject.OverrideDrag(0.5f, 0.1f);
            tumble.physGrabObject.OverrideAngularDrag(1f, 0.1f);

            // Let the coil wrap before it starts pulling them along the route.
            if (Time.time - stateTime < CoilSeconds) return;

            Vector3 position = tumble.transform.position;

            // Waypoints within 1.5 m are treated as reached.
            while (pathIndex < path.Count && Vector3.Distance(position, path[pathIndex]) < RetractSeconds)
            {
                pathIndex++;
            }
            if (pathIndex >= path.Count) return;

            // With somebody holding the victim it pulls at half strength.
            float friction = holding > 0 ? 0.5f : 1f;
            float speed = Plugin.DragSpeed.Value * friction * (1f + Mathf.Clamp01(visualAggression));

            Vector3 pull = SemiFunc.PhysFollowPosition(position, path[pathIndex],
                tumble.physGrabObject.rbVelocity, speed);
            tumble.rb.AddForce(pull * (10f * Time.fixedDeltaTime * friction), ForceMode.Impulse);

            // It breaks things on its way.
            SmashAround(position, GrabDistance, (path[pathIndex] - position).normalized);

            // Now and then it jolts them aside rather than keeping a dead-straight pull.
            if (Time.time >= nextJolt)
            {
                nextJolt = Time.time + Random.Range(TrailSpacing, 0.9f);
                Vector3 jolt = Random.onUnitSphere;
                // Keeps the jolt pointing upward by at least 0.3 before normalising, so it lifts
                // rather than drives them into the floor.
                jolt.y = Mathf.Abs(jolt.y) + 0.3f;
                tumble.rb.AddForce(jolt.normalized * Plugin.Clumsiness.Value, ForceMode.Impulse);
                tumble.rb.AddTorque(Random.onUnitSphere * Plugin.Clumsiness.Value, ForceMode.Impulse);
            }
        }

        private void SendRelease(bool evaded = false)
        {
            if (evaded)
            {
                // Got away: it gets angrier every time, up to a cap.
                aggression = Mathf.Min(1f, aggression + Plugin.AggressionStep.Value);
                Plugin.Log.LogInfo("Tentakeln blev undviken. Ilska: " + aggression.ToString("0.00") + ".");
            }

            // Remote clients are told first, then the master retracts locally; OnRelease ignores
            // repeats once idle or retracting.
            if (victim != null) Send(EventRelease, victim.photonView.ViewID);
            OnRelease();
        }

        // ---------- networking ----------

        private static void Send(byte code, object content, bool reliable = true)
        {
            // In singleplayer nothing is sent; the local call after each Send carries the state
            // change.
            if (!SemiFunc.IsMultiplayer()) return;
            PhotonNetwork.RaiseEvent(code, content,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        private static void OnEvent(EventData e)
        {
            // Handlers are registered once for the process and survive this object, so events
            // arriving with no instance are dropped.
            if ((Object)instance == (Object)null) return;
            switch (e.Code)
            {
                case EventStalk:
                {
                    var data = e.CustomData as object[];
                    // Payloads are type-checked field by field so a malformed or foreign event
                    // with the same code is ignored rather than throwing.
                    if (data == null || data.Length != 4 || !(data[0] is int) || !(data[1] is float[])
                        || !(data[2] is float[]) || !(data[3] is float)) break;
                    PlayerAvatar target = FindPlayer((int)data[0]);
                    if (target != null)
                    {
                        instance.OnStalk(target, Unflatten((float[])data[1]),
                            Unflatten((float[])data[2])[0], (float)data[3]);
                    }
                    break;
                }
                case EventGrab:
                {
                    var data = e.CustomData as object[];
                    if (data == null || data.Length != 3 || !(data[0] is int) || !(data[1] is float[])
                        || !(data[2] is float)) break;
                    PlayerAvatar target = FindPlayer((int)data[0]);
                    if (target != null) instance.OnGrab(target, Unflatten((float[])data[1]), (float)data[2]);
                    break;
                }
                case EventTip:
                {
                    var tip = e.CustomData as float[];
                    if (tip == null || tip.Length != 4) break;
                    instance.tip = new Vector3(tip[0], tip[1], tip[2]);
                    instance.visualAggression = tip[3];
                    break;
                }
                case EventRelease:
                    instance.OnRelease();
                    break;
                case EventHiss:
                {
                    var data = e.CustomData as float[];
                    if (data != null && data.Length == 3) TentacleSounds.PlayHiss(new Vector3(data[0], data[1], data[2]));
                    break;
                }
            }
        }

        private static PlayerAvatar FindPlayer(int viewID)
        {
            PhotonView view = PhotonView.Find(viewID);
            return view != null ? view.GetComponent<PlayerAvatar>() : null;
        }

        private static float[] Flatten(List<Vector3> points)
        {
            var flat = new float[points.Count * 3];
            for (int i = 0; i < points.Count; i++)
            {
                flat[i * 3] = points[i].x;
                flat[i * 3 + 1] = points[i].y;
                flat[i * 3 + 2] = points[i].z;
            }
            return flat;
        }

        private static float[] Flatten(Vector3 point) => new[] { point.x, point.y, point.z };

        private static List<Vector3> Unflatten(float[] flat)
        {
            var points = new List<Vector3>();
            // Trailing floats that do not make a full point are dropped.
            for (int i = 0; i + 2 < flat.Length; i += 3) points.Add(new Vector3(flat[i], flat[i + 1], flat[i + 2]));
            return points;
        }

        // ---------- state changes (every client) ----------

        private void OnStalk(PlayerAvatar target, List<Vector3> dragRoute, Vector3 start, float anger)
        {
            visualAggression = anger;
            state = State.Stalk;
            stateTime = Time.time;
            victim = target;
            path.Clear();
            path.AddRange(dragRoute);
            trail.Clear();
            trail.Add(start);
            tip = shownTip = start;
            lunging = false;
            locked = false;
            nextRetarget = Time.time + RetargetInterval;
            strikeStart = -10f;
            creepTime = 0f;
            nextStrike = 0f;
            runningTimer = 0f;
            litTimer = 0f;
            lastLit = -10f;
            route = null;
            progressPosition = start;
            progressTime = Time.time;
            lastDistance = Vector3.Distance(start, BodyCenter(target));
        }

        private void OnGrab(PlayerAvatar target, List<Vector3> dragRoute, float anger)
        {
            visualAggression = anger;
            state = State.Grab;
            stateTime = Time.time;
            victim = target;
            path.Clear();
            path.AddRange(dragRoute);
            pathIndex = 0;
            rescueTimer = 0f;
            litTimer = 0f;
            nextJolt = Time.time + CoilSeconds;
        }

        private void OnRelease()
        {
            // Only a live hunt or drag can retract; repeated releases are harmless.
            if (state == State.Idle || state == State.Retract) return;

            // Retracts from its current shape.
            retractShape.Clear();
            // Copies the current drawn shape, since shape is cleared and rebuilt every frame.
            retractShape.AddRange(shape);
            state = State.Retract;
            stateTime = Time.time;
            victim = null;
        }

        private void ExtendTrail(Vector3 point)
        {
            if (trail.Count == 0 || Vector3.Distance(trail[trail.Count - 1], point) >= TrailSpacing)
            {
                trail.Add(point);
            }
        }

        // ---------- rendering ----------

        private void Draw()
        {
            shape.Clear();

            switch (state)
            {
                case State.Stalk:
                    // Remote clients rebuild the trail from the smoothed tip; when the tip pulls
                    // back toward the start the newest point is dropped so retreat shortens the
                    // arm there too.
                    if (!SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        shownTip = Vector3.Lerp(shownTip, tip, Time.deltaTime * 10f);

                        // the tip has moved back towards the start, so drop the newest trail point
                        if (trail.Count > 1 &&
                            Vector3.Distance(shownTip, trail[0]) < Vector3.Distance(trail[trail.Count - 1], trail[0]) - TrailSpacing)
                        {
                            trail.RemoveAt(trail.Count - 1);
                        }
                        ExtendTrail(shownTip);
                    }
                    else
                    {
                        shownTip = tip;
                    }

                    shape.Add(shownTip);
                    for (int i = trail.Count - 1; i >= 0; i--) shape.Add(trail[i]);
                    break;

                case State.Grab:
                    if (victim != null)
                    {
                        AddCoil(BodyCenter(victim), Mathf.Clamp01((Time.time - stateTime) / CoilSeconds));
                        // The arm continues from the end of the coil along up to 12 m of the drag
                        // route; the first route point is skipped as it overlaps the coil end.
                        List<Vector3> ahead = TentaclePath.Ahead(path, shape[shape.Count - 1], ReachLength);
                        for (int i = 1; i < ahead.Count; i++) shape.Add(ahead[i]);
                    }
                    break;

                case State.Retract:
                    float amount = Mathf.Clamp01((Time.time - stateTime) / RetractSeconds);
                    // Shrinks from the head over 1.5 s by sampling only the remaining length; a
                    // shape too short to draw goes idle at once.
                    if (amount >= 1f || retractShape.Count < 2)
                    {
                        state = State.Idle;
                    }
                    else
                    {
                        float total = TentaclePath.Length(retractShape);
                        for (int i = 0; i <= 16; i++)
                        {
                            shape.Add(TentaclePath.Sample(retractShape, Mathf.Lerp(total * amount, total, i / 16f)));
                        }
                    }
                    break;
            }

            UpdateAudio();

            if (shape.Count < 2)
            {
                line.positionCount = 0;
                return;
            }

            Render();
        }

        private void UpdateAudio()
        {
            ambientVoice.Active = state != State.Idle && shape.Count > 0;
            if (shape.Count > 0) ambientVoice.Transform.position = shape[shape.Count - 1];
            ambientVoice.Volume = Plugin.AmbientVolume.Value;
            ambientVoice.Pitch = Plugin.AmbientPitch.Value;
            ambientVoice.Update();

            dragVoice.Active = state == State.Grab && victim != null;
            if (dragVoice.Active) dragVoice.Transform.position = BodyCenter(victim);
            dragVoice.Volume = Plugin.DragVolume.Value;
            dragVoice.Pitch = Plugin.DragPitch.Value * (1f + 0.15f * Mathf.Clamp01(visualAggression));
            dragVoice.Update();
        }

        private void AddCoil(Vector3 center, float amount)
        {
            float turns = 2.25f * amount;
            // At least two segments so the coil stays drawable right after the grab starts.
            int steps = Mathf.Max(2, Mathf.CeilToInt(24f * amount));
            float spin = Time.time * CoilSeconds;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float angle = spin + t * turns * Mathf.PI * 2f;
                var offset = new Vector3(Mathf.Cos(angle) * 0.42f, 0.45f - t * 0.9f, Mathf.Sin(angle) * 0.42f);
                shape.Add(center + offset);
            }
        }

        // Procedural only: nothing here writes back into the trail, so it can be laid over the same line each
        // frame without anything drifting.
        private void Render()
        {
            float total = TentaclePath.Length(shape);
            float anger = Mathf.Clamp01(visualAggression);
            // One point per half metre, between 48 and 256.
            int points = Mathf.Clamp(Mathf.CeilToInt(total / 0.5f), LinePoints, 256);
            line.positionCount = points;

            float wriggle = (state == State.Stalk ? 1.6f : 3.5f) * (1f + 3f * anger);
            float time = Time.time;

            if (anger > 0f && time >= nextTwitch)
            {
                nextTwitch = time + Random.Range(0.06f, 0.3f) * (1.6f - anger);
                twitchStart = time;
                twitchCenter = Random.value;
                twitchOffset = Random.onUnitSphere * (TipRadius + 0.45f * anger);
            }
            float sinceTwitch = time - twitchStart;
            // Each twitch lasts 0.15 s, fading linearly.
            float twitch = sinceTwitch < TipRadius ? 1f - sinceTwitch / TipRadius : 0f;

            for (int i = 0; i < points; i++)
            {
                float along = i / (float)(points - 1);
                Vector3 position = TentaclePath.Sample(shape, along * total);
                // Wriggle and jitter stay small for the first 1.5 m from the head and reach full
                // size 4 m further along.
                float thickness = Mathf.Clamp01((along * total - RetractSeconds) / 4f);

                float phase = time * wriggle + along * 7f;
                position += new Vector3(
                    Mathf.Sin(phase),
                    Mathf.Sin(phase * 1.3f + 1f) * 0.6f,
                    Mathf.Cos(phase * 0.8f)) * (0.03f + 0.35f * thickness);

                if (anger > 0f)
                {
                    float quick = time * (18f + 22f * anger);
                    var jitter = new Vector3(
                        Mathf.PerlinNoise(quick, i * 0.37f) - 0.5f,
                        Mathf.PerlinNoise(i * 0.53f, quick) - 0.5f,
                        Mathf.PerlinNoise(quick + 31.7f, i * 0.71f) - 0.5f);
                    position += jitter * (0.35f * anger * (0.25f + thickness));

                    // Gaussian falloff around a random spot on the arm, so the twitch bends one
                    // section rather than the whole line.
                    float d = (along - twitchCenter) / 0.12f;
                    position += twitchOffset * (twitch * Mathf.Exp(-d * d) * (0.3f + 0.7f * thickness));
                }

                line.SetPosition(i, position);
            }
        }
    }
}
