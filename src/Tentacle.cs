/*
 * Runs one networked tentacle that wakes at intervals far from the players, stalks the most
 * isolated one, grabs and drags them along a route, then retracts. The master client (or single
 * player) makes every decision in Update and FixedUpdate and broadcasts each state change as a
 * Photon event; OnStalk, OnGrab and OnRelease apply those changes both locally on the master and
 * on other clients through OnEvent. The state goes Idle, Stalk, Grab, Retract and back to Idle,
 * and a release from Stalk skips straight to Retract. Every client rebuilds the visible body each
 * frame in Draw and Render. Flashlights on the tip make it hiss and back off, and each evasion
 * raises an aggression value that makes later attacks faster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace FogMod;

internal sealed class Tentacle : MonoBehaviour
{
    /// <summary>
    /// OnEvent dispatches by these codes alone, so any other event raised in the room with the same
    /// code and a matching payload shape would be treated as a tentacle event.
    /// </summary>
    private const byte EventStalk = 153;
    private const byte EventGrab = 154;
    private const byte EventRelease = 155;
    private const byte EventTip = 156;
    /// <summary>
    /// Hiss events have two payload shapes: three floats play a one-shot hiss at that point, and
    /// one float carries the lit flag for the looping hiss.
    /// </summary>
    private const byte EventHiss = 157;

    private const float HissCooldown = 1f;
    private const float ReachLength = 12f;
    private const float RetractSeconds = 1.5f;
    private const float CoilSeconds = 0.6f;
    private const float GrabDistance = 1.1f;
    /// <summary>
    /// A stalk that runs longer than this ends as an evasion, which raises aggression.
    /// </summary>
    private const float MaxStalkSeconds = 90f;
    /// <summary>
    /// Passed to TentaclePath.FarPoint as the minimum distance from every active player when
    /// picking where the tentacle wakes.
    /// </summary>
    private const float BaseMinDistance = 25f;
    /// <summary>
    /// Once the tip is this close to the victim it locks and stops switching targets for the rest
    /// of the stalk.
    /// </summary>
    private const float LockDistance = 20f;
    private const float RetargetInterval = 1f;
    private const float NearPlayerDistance = 15f;
    private const float TravelSpeed = 6f;
    /// <summary>
    /// A strike needs the tip within StrikeDistance, while creep time only builds up within
    /// StrikeVisibleRange. Windup plus duration gives a 2 s strike window.
    /// </summary>
    private const float StrikeDistance = 2.5f;
    private const float StrikeVisibleRange = 6f;
    private const float StrikeCreepSeconds = 3f;
    private const float StrikeWindup = 0.8f;
    private const float StrikeDuration = 1.2f;
    /// <summary>
    /// Scaled by (1 - 0.5 * aggression), so at full aggression the pause after a strike is 1.25 s.
    /// </summary>
    private const float StrikeCooldown = 2.5f;
    private const float TipSendInterval = 0.1f;
    private const float TrailSpacing = 0.4f;
    private const float TipRadius = 0.15f;
    private const int LinePoints = 48;
    private const float LightRange = 4.5f;
    /// <summary>
    /// Multiplied by (1 + aggression): at aggression 0.5 the tip must be lit for 3.75 s in total
    /// during one stalk before it gives up.
    /// </summary>
    private const float LightGiveUpSeconds = 2.5f;
    private const float LightReleaseSeconds = 2f;
    private const float RetreatSpeed = 7f;

    /// <summary>
    /// The single live tentacle. Create and the static event handler both go through it.
    /// </summary>
    private static Tentacle? instance;
    /// <summary>
    /// Static, so the Photon handler is added once per process even if the component is destroyed
    /// and created again. OnEvent ignores events while no instance exists.
    /// </summary>
    private static bool eventsRegistered;
    private State state = State.Idle;
    private PlayerAvatar? victim;
    private float stateTime;
    /// <summary>
    /// The authoritative tip on the master. On other clients it holds the last position received in
    /// a tip event.
    /// </summary>
    private Vector3 tip;
    /// <summary>
    /// The tip actually drawn. It equals tip on the master and eases toward it elsewhere.
    /// </summary>
    private Vector3 shownTip;
    /// <summary>
    /// The aggression value carried by the stalk, grab and tip events. It drives the visuals and
    /// the drag speed on every client.
    /// </summary>
    private float visualAggression;
    private float nextTwitch;
    /// <summary>
    /// Starts far in the past so the twitch decay in Render is zero until the first twitch fires.
    /// </summary>
    private float twitchStart = -10f;
    private float twitchCenter;
    private Vector3 twitchOffset;

    /// <summary>
    /// Only meaningful on the master and kept at or below 1. Each evasion raises it and a grab
    /// resets it to zero.
    /// </summary>
    private float aggression;
    private float nextAttack;
    private bool lunging;
    private bool locked;
    /// <summary>
    /// Paired with progressTime: Unstick uses them to measure how long the tip has stayed within
    /// 0.3 m of one spot.
    /// </summary>
    private Vector3 progressPosition;
    private float progressTime;
    private float nextDebugLog;
    private float nextRetarget;
    private bool strikeAimed;
    private Vector3 strikePoint;
    /// <summary>
    /// A value of -10 puts the elapsed time far past windup plus duration, which means no strike is
    /// in progress.
    /// </summary>
    private float strikeStart = -10f;
    /// <summary>
    /// Time spent locked within StrikeVisibleRange. A strike can only start once this reaches the
    /// creep threshold.
    /// </summary>
    private float creepTime;
    private float nextStrike;
    private float runningTimer;
    /// <summary>
    /// The distance to the victim last frame. Advance divides its change by deltaTime to tell
    /// whether the victim is pulling away.
    /// </summary>
    private float lastDistance;
    private float nextTipSend;
    /// <summary>
    /// Accumulates lit time and is only reset when a new stalk or grab begins, so short flashes add
    /// up.
    /// </summary>
    private float litTimer;
    private float hissStart = -10f;
    /// <summary>
    /// hissStart and retreatUntil bound the current retreat window. Retreat uses them to ease its
    /// speed from fast to slow.
    /// </summary>
    private float retreatUntil = -10f;
    private float lastLit = -10f;
    private float nextHiss;
    private AudioSource? hissSource;
    /// <summary>
    /// A cached detour used by Steer and Unstick, refreshed at most every 0.5 s.
    /// </summary>
    private List<Vector3>? route;
    private float nextRoute;
    /// <summary>
    /// Index of the next drag waypoint in path. FixedUpdate advances it as the victim passes each
    /// waypoint.
    /// </summary>
    private int pathIndex;
    private float nextJolt;
    private float nextWhip;
    /// <summary>
    /// Time that enough players have held the victim without a break. Reaching 1.5 s frees the
    /// victim.
    /// </summary>
    private float rescueTimer;
    // How many times it has been launched. Each spawn runs faster and clumsier than the last.
    private int spawns;
    private bool litThisFrame;

    /// <summary>
    /// The drag route the victim is pulled along during a grab.
    /// </summary>
    private readonly List<Vector3> path = [];
    // Places it has been. Retreating follows this back along the route it took.
    private readonly List<Vector3> trail = [];
    /// <summary>
    /// A snapshot of the body taken at release. The retract animation shortens it from the tip end.
    /// </summary>
    private readonly List<Vector3> retractShape = [];
    /// <summary>
    /// The body as a polyline, rebuilt every frame in Draw. While stalking, index 0 is the tip and
    /// the last point is where it woke.
    /// </summary>
    private readonly List<Vector3> shape = [];
    /// <summary>
    /// Maps each prop to the time before which it cannot be smashed again.
    /// </summary>
    private readonly Dictionary<PhysGrabObject, float> smashed = [];
    /// <summary>
    /// The lit flag most recently broadcast, so a change is only sent when the value flips.
    /// </summary>
    private bool litSent;
    private bool hissLit;
    private SoundVoice? ambientVoice;
    private SoundVoice? dragVoice;

    private LineRenderer? line;

    /// <summary>
    /// Does nothing while a tentacle already exists, so repeated calls never create a second one.
    /// </summary>
    internal static void Create()
    {
        if (instance != null)
        {
            return;
        }

        instance = new GameObject("FogMod Tentacle").AddComponent<Tentacle>();
    }

    /// <summary>
    /// The width curve runs from the tip (key 0, thin) to the base (key 1, thick), which matches
    /// the tip-first order of shape. The first attack waits a random delay taken from the
    /// configured range.
    /// </summary>
    private void Awake()
    {
        if (!eventsRegistered && PhotonNetwork.NetworkingClient is not null)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            eventsRegistered = true;
        }

        line = gameObject.AddComponent<LineRenderer>();
        line.positionCount = 0;
        line.numCapVertices = 8;
        line.numCornerVertices = 6;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.18f), new Keyframe(0.15f, 0.32f), new Keyframe(1f, 0.75f));
        line.widthMultiplier = Plugin.Thickness.Value;
        line.material = CreateMaterial();

        ambientVoice = new SoundVoice(transform, "Ambient", SoundLibrary.Ambient, 4f, 60f, 0.8f, 0.3f, 2.5f);
        ambientVoice.AddLowPass(Plugin.AmbientLowPass.Value, 1.8f);
        dragVoice = new SoundVoice(transform, "Drag", SoundLibrary.Drag, 3f, 40f, 0.25f, 0f, 0f);
        nextAttack = Time.time + UnityEngine.Random.Range(Plugin.FirstDelayMin.Value, Plugin.FirstDelayMax.Value);
    }

    /// <summary>
    /// Clears the static reference only when it points to this component, so destroying some other
    /// copy cannot orphan the live one.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private static Material CreateMaterial()
    {
        // Falls back through the shader names in turn, so a build lacking Standard still gets a
        // usable material.
        Material material = new(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Sprites/Default"))
        {
            color = Plugin.TentacleColor.Value,
        };
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", 0.75f);
        }

        return material;
    }

    /// <summary>
    /// A player is a valid target only if present, enabled, not dead and has a tumble component,
    /// which the grab depends on.
    /// </summary>
    private static bool CanTarget(PlayerAvatar? player)
    {
        return player != null && !player.isDisabled && !player.deadSet && player.tumble != null;
    }

    /// <summary>
    /// While tumbling, the ragdoll's position is the body. Otherwise the body is taken as 0.8 m
    /// above the avatar's root.
    /// </summary>
    private static Vector3 BodyCenter(PlayerAvatar player)
    {
        return player.tumble != null && player.tumble.isTumbling ? player.tumble.transform.position : player.transform.position + Vector3.up * 0.8f;
    }

    /// <summary>
    /// Only the master runs decisions. Drawing and the hiss sound run on every client from whatever
    /// state the events have set.
    /// </summary>
    private void Update()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Cleared each frame and set again by LitHiss, so the lit flag stays true only while
            // the light keeps hitting the tip.
            litThisFrame = false;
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

            if (litThisFrame != litSent)
            {
                litSent = litThisFrame;
                hissLit = litThisFrame;
                // Sent reliably, and only when the flag flips, so clients never miss the start or
                // end of the looping hiss.
                Send(EventHiss, new[] { litThisFrame ? 1f : 0f }, reliable: true);
            }
        }

        Draw();
        UpdateHissSound();
    }

    private void TryAttack()
    {
        // The next attempt is scheduled first so every early return below still waits a full
        // cooldown. For example, a random 80 s at aggression 0.5 becomes 60 s.
        nextAttack = Time.time + UnityEngine.Random.Range(Plugin.CooldownMin.Value, Plugin.CooldownMax.Value) * (1f - 0.5f * aggression);
        // Only while the level is running.
        if (GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            return;
        }

        PlayerAvatar? target = MostIsolated();
        if (target == null)
        {
            return;
        }

        // Wake-point exclusion counts every enabled player, including ones that cannot be
        // targeted.
        List<Vector3> others = [];
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player != null && !player.isDisabled)
            {
                others.Add(player.transform.position);
            }
        }

        // When no spot is found the attempt is dropped and retried after the cooldown set above.
        Vector3? start = TentaclePath.FarPoint(others, BaseMinDistance);
        if (start is null)
        {
            return;
        }

        // No drag route is sent yet: it is built at the grab.
        spawns++;
        Plugin.Log.LogInfo($"Tentakeln vaknar {Mathf.RoundToInt(Vector3.Distance(start.Value, target.transform.position))} m bort och jagar {target.playerName} (gång {spawns}: fart x{SpeedScale:0.00}, klumpighet x{ClumsyScale:0.00}).");
        // Clients get the victim's view id, an empty route, the wake point and the aggression. The
        // master then applies the same change locally, since Send excludes the sender.
        Send(EventStalk, new object[] { target.photonView.ViewID, Array.Empty<float>(), Flatten(start.Value), aggression });
        OnStalk(target, [], start.Value, aggression);
    }

    /// <summary>
    /// Picks the candidate whose nearest other enabled player is furthest away. Only candidates
    /// with a drag route from TentaclePath.Build count. With a single player, closestOther stays at
    /// float.MaxValue, so that player wins whenever reachable.
    /// </summary>
    private static PlayerAvatar? MostIsolated()
    {
        // The player everyone else is furthest from, among those it can actually reach.
        PlayerAvatar? best = null;
        float bestDistance = -1f;
        foreach (PlayerAvatar candidate in GameDirector.instance.PlayerList)
        {
            if (!CanTarget(candidate) || TentaclePath.Build(candidate.transform.position) is null)
            {
                continue;
            }

            float closestOther = float.MaxValue;
            foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
            {
                if (other != candidate && other != null && !other.isDisabled)
                {
                    closestOther = Mathf.Min(closestOther, Vector3.Distance(other.transform.position, candidate.transform.position));
                }
            }

            if (closestOther > bestDistance)
            {
                bestDistance = closestOther;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Runs each frame while stalking: validate the victim, retarget or lock, handle the light,
    /// move the tip, then check for a grab and send the tip position.
    /// </summary>
    private void StalkLogic()
    {
        // A victim who died, was disabled or lost their tumble ends the stalk without counting as
        // an evasion.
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

        if (!locked)
        {
            if (Time.time >= nextRetarget)
            {
                // While unlocked it re-evaluates isolation once a second. lastDistance is reset on
                // a switch so the distance jump is not read as the victim running.
                nextRetarget = Time.time + RetargetInterval;
                PlayerAvatar? next = MostIsolated();
                if (next != null && next != victim)
                {
                    Plugin.Log.LogInfo($"Tentakeln byter mål till {next.playerName}.");
                    victim = next;
                    lastDistance = Vector3.Distance(tip, BodyCenter(victim!));
                }
            }

            if (Vector3.Distance(tip, BodyCenter(victim!)) <= LockDistance)
            {
                locked = true;
                Plugin.Log.LogInfo($"Tentakeln har låst {victim!.playerName}.");
            }
        }

        // strikeStart splits time into phases: elapsed under 0.8 s is the windup (charging) and
        // 0.8 to 2.0 s is the strike itself.
        float elapsed = Time.time - strikeStart;
        bool charging = elapsed < StrikeWindup;
        bool strike = !charging && elapsed < StrikeWindup + StrikeDuration;
        float towardDistance = Vector3.Distance(tip, BodyCenter(victim!));
        if (Time.time >= nextDebugLog)
        {
            nextDebugLog = Time.time + 5f;
            Plugin.Log.LogInfo($"Tentakeln: {towardDistance:0.0} m från {victim!.playerName}, låst {locked}, ilska {aggression:0.00}.");
        }

        // Unsticking is skipped during a strike and for a second after the last light hit, so
        // forced hops never interrupt those movements.
        if (!strike && !charging && Time.time - lastLit >= 1f)
        {
            Unstick(BodyCenter(victim!));
        }

        // While its tip is in a flashlight cone it flinches back.
        if (!strike && IsLit(4f))
        {
            if (charging)
            {
                // Flashed mid-charge: the strike is cancelled.
                strikeStart = Time.time - StrikeWindup - StrikeDuration;
                creepTime = 0f;
                charging = false;
                Plugin.Log.LogInfo("Hugget avbröts: ficklampa.");
            }

            LitHiss();
            lastLit = Time.time;
            litTimer += Time.deltaTime;
            lunging = false;

            // Stalking still continues this frame unless the accumulated lit time passes the
            // limit.
            if (litTimer >= LightGiveUpSeconds * (1f + aggression))
            {
                Plugin.Log.LogInfo("Tentakeln gav upp: ficklampa.");
                SendRelease(evaded: true);
                return;
            }
        }

        // It backs off for (1 - 0.6 * aggression) seconds after the last light hit, for example 1
        // s at aggression 0 and 0.4 s at aggression 1, or until the hiss retreat window ends. An
        // active strike is never interrupted.
        if (!strike && (Time.time - lastLit < 1f - 0.6f * aggression || Time.time < retreatUntil))
        {
            Retreat();
        }
        else
        {
            Advance();
        }

        // Checked after this frame's move, so a strike that reaches the body grabs on the same
        // frame.
        if (Vector3.Distance(tip, BodyCenter(victim!)) <= GrabDistance)
        {
            // The drag route out, or back along its own trail to where it woke when none is found.
            List<Vector3> route = TentaclePath.Build(victim!.transform.position) ?? Enumerable.Reverse(trail).ToList();
            Plugin.Log.LogInfo($"Tentakeln tar {victim!.playerName} (ilska {aggression:0.00}).");

            // The pre-reset aggression still travels with the grab, so the drag's speed and pitch
            // reflect it.
            float carried = aggression;
            // A grab resets its anger.
            aggression = 0f;
            Send(EventGrab, new object[] { victim!.photonView.ViewID, Flatten(route), carried });
            OnGrab(victim!, route, carried);
            return;
        }

        if (Time.time >= nextTipSend)
        {
            nextTipSend = Time.time + TipSendInterval;
            // Unreliable sends at about 10 Hz. A lost packet is simply replaced by the next one,
            // and clients smooth between them.
            Send(EventTip, new[] { tip.x, tip.y, tip.z, visualAggression }, reliable: false);
        }
    }

    /// <summary>
    /// Chooses one movement per frame: windup, strike, fast travel while far from everyone, or
    /// stalk and lunge. Each branch stores lastDistance before returning.
    /// </summary>
    private void Advance()
    {
        Vector3 targetPosition = BodyCenter(victim!);
        float distance = Vector3.Distance(tip, targetPosition);

        // Creep time only builds while locked and close, so the victim has that long to see it
        // before a strike.
        if (locked && distance <= StrikeVisibleRange)
        {
            creepTime += Time.deltaTime;
        }

        float elapsed = Time.time - strikeStart;
        // A strike needs lock, close range, no strike running, the cooldown over, enough creep
        // time and a clear sphere path to the body. At aggression 1 the creep requirement halves
        // to 1.5 s.
        if (locked && distance <= StrikeDistance && elapsed > StrikeWindup + StrikeDuration && Time.time >= nextStrike && creepTime >= StrikeCreepSeconds * (1f - 0.5f * aggression)
            && TentaclePath.Passable(tip, targetPosition, TipRadius))
        {
            strikeStart = Time.time;
            elapsed = 0f;
            strikeAimed = false;
            nextStrike = Time.time + StrikeWindup + StrikeDuration + StrikeCooldown * (1f - 0.5f * aggression);
            Hiss();
            Plugin.Log.LogInfo("Tentakeln laddar ett hugg.");
        }

        if (elapsed < StrikeWindup)
        {
            // During windup the tip pulls back from the victim at 1.2 m/s.
            MoveTip(tip + (tip - targetPosition).normalized, 1.2f * Time.deltaTime);
            lastDistance = distance;
            return;
        }

        if (elapsed < StrikeWindup + StrikeDuration)
        {
            if (!strikeAimed)
            {
                strikeAimed = true;
                // Aimed once at the strike's start, 0.8 m past the body along the line from the
                // tip, so a victim who moves aside makes it miss.
                strikePoint = targetPosition + (targetPosition - tip).normalized * 0.8f;
            }

            MoveTip(strikePoint, Plugin.LungeSpeed.Value * 1.4f * (1f + 0.3f * aggression) * Time.deltaTime);
            // Reaching the aim point without a grab ends the strike early and resets creep time,
            // so the next strike needs a full creep again.
            if (Vector3.Distance(tip, strikePoint) < 0.2f)
            {
                strikeStart = Time.time - StrikeWindup - StrikeDuration;
                creepTime = 0f;
                Plugin.Log.LogInfo("Tentakeln missade hugget.");
            }

            lastDistance = distance;
            return;
        }

        // Far from everyone it travels at a fixed speed.
        if (!locked && NearestPlayerDistance(tip) > NearPlayerDistance)
        {
            MoveTip(Steer(targetPosition), TravelSpeed * (1f + 0.5f * aggression) * SpeedScale * Time.deltaTime);
            lastDistance = distance;
            return;
        }

        if (!lunging && locked)
        {
            // Positive values mean the distance grew, so the victim is pulling away. The max
            // guards against a zero deltaTime.
            float approachSpeed = (distance - lastDistance) / Mathf.Max(Time.deltaTime, 0.0001f);
            runningTimer = victim!.isSprinting || approachSpeed > 1.5f ? runningTimer + Time.deltaTime : 0f;

            // The victim must sprint or pull away for 0.25 s at aggression 0, or 0.1 s at
            // aggression 1, before it switches to lunging. The lunge lasts until a light hit
            // clears it.
            if (runningTimer > 0.25f * (1f - 0.6f * aggression))
            {
                lunging = true;
                Plugin.Log.LogInfo("Tentakeln gör ett utfall.");
            }
        }

        lastDistance = distance;
        // It speeds up the longer it stalks.
        float growth = 1f + 0.5f * Mathf.Clamp01((Time.time - stateTime) / 30f);
        float speed = lunging
            ? Plugin.LungeSpeed.Value * (1f + 0.3f * aggression)
            : Plugin.StalkSpeed.Value * (1f + 1.5f * aggression) * growth;
        MoveTip(Steer(targetPosition), speed * SpeedScale * Time.deltaTime);
    }

    /// <summary>
    /// Returns float.MaxValue when no enabled players exist, which Advance reads as being far from
    /// everyone.
    /// </summary>
    private static float NearestPlayerDistance(Vector3 position)
    {
        float result = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player != null && !player.isDisabled)
            {
                result = Mathf.Min(result, Vector3.Distance(position, BodyCenter(player)));
            }
        }

        return result;
    }

    // A wall between it and the victim is not a dead end: go around it via the pathfinding.
    private Vector3 Steer(Vector3 target)
    {
        // With a clear sphere path it heads straight at the target.
        if (TentaclePath.Passable(tip, target, TipRadius))
        {
            return target;
        }

        if (route is null || Time.time >= nextRoute)
        {
            route = TentaclePath.Route(tip, target);
            nextRoute = Time.time + 0.5f;
        }

        // Scans from the route's end backward, so it picks the furthest route point it can reach
        // directly and cuts corners.
        for (int i = route.Count - 1; i >= 0; i--)
        {
            if (TentaclePath.Passable(tip, route[i], TipRadius))
            {
                return route[i];
            }
        }

        // With nothing reachable it heads for the first route point, or the target itself when the
        // route is empty.
        return route.Count > 0 ? route[0] : target;
    }

    // A sphere cast along the way instead of a line. When it hits a wall the tip travels as far as
    // it can and then slides along the wall for the rest of the step.
    private void MoveTip(Vector3 towards, float step)
    {
        Vector3 offset = towards - tip;
        // Ignores steps toward a point under 1 cm away, which also avoids normalizing a zero
        // vector.
        if (offset.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Vector3 direction = offset.normalized;
        // Capped at the remaining distance so the tip never overshoots its goal.
        step = Mathf.Min(step, offset.magnitude);
        // Lunges and strikes break props heavily. Ordinary movement breaks them at medium
        // strength.
        bool heavy = lunging || Time.time - strikeStart < StrikeWindup + StrikeDuration;
        SmashAlong(tip, direction, step, heavy);

        if (Physics.SphereCast(tip, TipRadius, direction, out RaycastHit hit, step, TentaclePath.WallMask, QueryTriggerInteraction.Ignore))
        {
            // Stops 5 cm short of the contact so the next cast does not start inside the wall.
            float travel = Mathf.Max(0f, hit.distance - 0.05f);
            tip += direction * travel;
            Vector3 slide = Vector3.ProjectOnPlane(direction, hit.normal);
            float left = step - travel;
            if (slide.sqrMagnitude > 0.0001f && left > 0f)
            {
                slide.Normalize();
                // The slide happens only if the whole remaining distance is clear. Otherwise the
                // tip stays at the contact point this frame.
                if (!Physics.SphereCast(tip, TipRadius, slide, out _, left, TentaclePath.WallMask, QueryTriggerInteraction.Ignore))
                {
                    tip += slide * left;
                }
            }
        }
        else
        {
            tip += direction * step;
        }

        ExtendTrail(tip);
    }

    // When the tip has not moved for two seconds and nobody is near, it hops to the first route
    // point more than a metre away.
    private void Unstick(Vector3 target)
    {
        // Any movement beyond 0.3 m restarts the stuck timer from the new position.
        if (Vector3.Distance(tip, progressPosition) > 0.3f)
        {
            progressPosition = tip;
            progressTime = Time.time;
            return;
        }

        // A player within 8 m blocks the hop, so it never teleports while someone nearby could see
        // it.
        if (Time.time - progressTime < 2f || NearestPlayerDistance(tip) < 8f)
        {
            return;
        }

        route = TentaclePath.Route(tip, target);
        nextRoute = Time.time + 0.5f;
        foreach (Vector3 option in route)
        {
            if (Vector3.Distance(option, tip) > 1f)
            {
                Plugin.Log.LogInfo($"Tentakeln fastnade vid {tip}, hoppar till {option}.");
                tip = option;
                ExtendTrail(tip);
                break;
            }
        }

        // The timer restarts even when no hop was possible, so the next attempt waits another 2 s.
        progressPosition = tip;
        progressTime = Time.time;
    }

    // The tip barges through what is in its way: props get hurled aside and broken, doors get
    // their joint broken. Server side only.
    private void SmashAlong(Vector3 from, Vector3 dir, float distance, bool heavy)
    {
        if (!Plugin.SmashObjects.Value)
        {
            return;
        }

        // The cast is 0.35 m wide and reaches 0.3 m past the step, so props just ahead get hit
        // before the tip touches them.
        foreach (RaycastHit hit in Physics.SphereCastAll(from, 0.35f, dir, distance + 0.3f, TentaclePath.SmashMask, QueryTriggerInteraction.Ignore))
        {
            // Unity reports a zero hit point for colliders already overlapping the cast's start.
            // The cast origin is used for those instead.
            Smash(hit.collider, hit.point == Vector3.zero ? from : hit.point, dir, heavy);
        }
    }

    // While dragging: everything the body brushes against goes flying too.
    private void SmashAround(Vector3 center, float radius, Vector3 dir)
    {
        if (!Plugin.SmashObjects.Value)
        {
            return;
        }

        foreach (Collider collider in Physics.OverlapSphere(center, radius, TentaclePath.SmashMask, QueryTriggerInteraction.Ignore))
        {
            Smash(collider, collider.ClosestPoint(center), dir, heavy: false);
        }
    }

    /// <summary>
    /// Hinged doors are handled first and end the call. Other physics props get a launch, a spin
    /// and break damage. Player objects and objects without a rigidbody are skipped.
    /// </summary>
    private void Smash(Collider collider, Vector3 point, Vector3 dir, bool heavy)
    {
        PhysGrabHinge? hinge = collider.GetComponentInParent<PhysGrabHinge>();
        if (hinge != null && !hinge.broken && !hinge.dead)
        {
            // The joint goes and the door is thrown open.
            if (hinge.joint != null)
            {
                Destroy(hinge.joint);
            }

            hinge.broken = true;
            hinge.HingeBreakImpulse();
            hinge.physGrabObject.rb.AddForce(dir * 8f + Vector3.up * 2f, ForceMode.VelocityChange);
            Plugin.Log.LogInfo("Tentakeln slog sönder en dörr.");

            return;
        }

        PhysGrabObject? physGrabObject = collider.GetComponentInParent<PhysGrabObject>();
        if (physGrabObject == null || physGrabObject.isPlayer || physGrabObject.rb == null)
        {
            return;
        }

        // A prop smashed within the last 0.6 s is skipped, so overlapping casts on consecutive
        // frames do not apply force and damage every frame.
        if (smashed.TryGetValue(physGrabObject, out float until) && Time.time < until)
        {
            return;
        }

        smashed[physGrabObject] = Time.time + 0.6f;
        physGrabObject.rb.AddForce(dir * (heavy ? 7f : 4f) + Vector3.up * 2f, ForceMode.VelocityChange);
        physGrabObject.rb.AddTorque(UnityEngine.Random.onUnitSphere * 5f, ForceMode.VelocityChange);
        if (physGrabObject.impactDetector != null)
        {
            if (heavy)
            {
                physGrabObject.impactDetector.BreakHeavy(point, false, 0f);
            }
            else
            {
                physGrabObject.impactDetector.BreakMedium(point, false);
            }
        }
    }

    /// <summary>
    /// Walks the tip back along the trail, removing each point it reaches. progress runs from 0 at
    /// hissStart to 1 at retreatUntil, and the speed factor falls from 1 to 0.2; at progress 0.5 it
    /// is 0.4. The first trail point is never consumed.
    /// </summary>
    private void Retreat()
    {
        float progress = Mathf.Clamp01((Time.time - hissStart) / Mathf.Max(0.1f, retreatUntil - hissStart));
        // Pulled back along its trail, fast at first and slower toward the end.
        float slow = 0.2f + 0.8f * (1f - progress) * (1f - progress);
        float retreat = RetreatSpeed * slow * (1f - 0.5f * aggression) * Time.deltaTime;
        while (retreat > 0f && trail.Count > 1)
        {
            Vector3 anchor = trail[^1];
            float legDistance = Vector3.Distance(tip, anchor);
            if (legDistance > retreat)
            {
                tip = Vector3.MoveTowards(tip, anchor, retreat);
                return;
            }

            tip = anchor;
            retreat -= legDistance;
            trail.RemoveAt(trail.Count - 1);
        }
    }

    /// <summary>
    /// During a grab, 2 s of total lit time releases the victim and counts as an evasion, whatever
    /// the aggression.
    /// </summary>
    private void GrabLightLogic()
    {
        if (!IsLit(4f))
        {
            return;
        }

        LitHiss();
        litTimer += Time.deltaTime;
        if (litTimer >= LightReleaseSeconds)
        {
            Plugin.Log.LogInfo("Tentakeln släppte: ficklampa.");
            SendRelease(evaded: true);
        }
    }

    private void LitHiss()
    {
        // A new retreat window starts only after a gap of over 0.5 s since the last light hit, so
        // continuous light does not keep restarting it.
        if (Time.time - lastLit > 0.5f)
        {
            hissStart = Time.time;
            retreatUntil = Time.time + 0.8f * (1f - 0.6f * aggression);
        }

        litThisFrame = true;
    }

    /// <summary>
    /// Runs on every client. The looping source is created lazily the first time the tip is lit and
    /// is kept afterwards.
    /// </summary>
    private void UpdateHissSound()
    {
        if (state == State.Idle || state == State.Retract)
        {
            hissLit = false;
        }

        bool create = hissSource == null && hissLit;
        if (hissSource == null && !create)
        {
            return;
        }

        if (create)
        {
            GameObject holder = new("Lit Hiss");
            holder.transform.SetParent(transform, false);
            hissSource = TentacleSounds.CreateSource(holder, 3f, 35f, AudioRolloffMode.Linear);
            hissSource!.clip = TentacleSounds.HissLoopClip();
            hissSource.loop = true;
            hissSource.volume = 0f;
        }

        // The source follows the tip.
        if (shape.Count > 0)
        {
            hissSource!.transform.position = shape[0];
        }

        // Fades in quickly with the light and out more slowly without it.
        float target = hissLit ? Plugin.SoundVolume.Value : 0f;
        // With the light on, the volume reaches full in 0.08 s. Without it, fading out takes 0.35
        // s.
        float rise = hissLit ? Plugin.SoundVolume.Value / 0.08f : Plugin.SoundVolume.Value / 0.35f;
        hissSource!.volume = Mathf.MoveTowards(hissSource.volume, target, rise * Time.deltaTime);
        if (hissLit && !hissSource.isPlaying)
        {
            hissSource.pitch = UnityEngine.Random.Range(0.92f, 1.05f);
            hissSource.time = 0f;
            hissSource.Play();
        }
        else if (!hissLit && hissSource.isPlaying && hissSource.volume <= 0f)
        {
            hissSource.Stop();
        }
    }

    // Played at the tip, locally and on every other client.
    private void Hiss()
    {
        if (Time.time < nextHiss || shape.Count == 0)
        {
            return;
        }

        float length = TentacleSounds.HissLength;
        // The cooldown is at least HissCooldown and always leaves 0.3 s after the clip ends, so
        // two hisses never overlap.
        nextHiss = Time.time + Mathf.Max(HissCooldown, length + 0.3f);
        hissStart = Time.time;
        // A strike hiss also opens a retreat window, but Retreat does not run while the strike is
        // active.
        retreatUntil = Time.time + length * (1f - 0.6f * aggression);
        Vector3 point = shape[0];
        Send(EventHiss, Flatten(point));
        TentacleSounds.PlayHiss(point);
    }

    // The cone is what the player sees: its spotlight, starting at the torch. Distance, then the
    // angle across the beam, then a ray so a wall shadow is not lit.
    private bool IsLit(float length)
    {
        if (shape.Count < 2)
        {
            return false;
        }

        float total = TentaclePath.Length(shape);
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            FlashlightController? flashlight = player == null || player.isDisabled ? null : player.flashlightController;
            if (flashlight == null || !flashlight.LightActive || flashlight.spotlight == null)
            {
                continue;
            }

            Vector3 origin = flashlight.spotlight.transform.position;
            Vector3 direction = flashlight.spotlight.transform.forward;
            // Five degrees are added to the spotlight's half angle, so a tip at the rim of the
            // beam still counts.
            float halfAngle = flashlight.spotlight.spotAngle * 0.5f + 5f;
            // Samples every 0.5 m from the tip along the first length metres of the body, which is
            // 4 m at both call sites.
            for (float distance = 0f; distance <= Mathf.Min(length, total); distance += 0.5f)
            {
                Vector3 point = TentaclePath.Sample(shape, distance);
                Vector3 toPoint = point - origin;
                if (toPoint.magnitude <= LightRange
                    && Vector3.Angle(direction, toPoint) <= halfAngle
                    && TentaclePath.Visible(origin, point))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Physics-rate drag. It runs only on the master and only during a grab.
    /// </summary>
    private void FixedUpdate()
    {
        if (state != State.Grab || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // Ends without an evasion when the victim is lost, the drag times out or the route has
        // been fully walked.
        if (!CanTarget(victim) || Time.time - stateTime > Plugin.MaxDragSeconds.Value || pathIndex >= path.Count)
        {
            SendRelease();
            return;
        }

        PlayerTumble tumble = victim!.tumble;
        int grabbers = tumble.physGrabObject.playerGrabbing.Count;
        // Needs RescueGrabbers or more players holding the victim continuously. Any frame below
        // that count restarts the timer.
        rescueTimer = grabbers >= Plugin.RescueGrabbers.Value ? rescueTimer + Time.fixedDeltaTime : 0f;
        if (rescueTimer >= 1.5f)
        {
            Plugin.Log.LogInfo("Tentakeln släppte: offret räddades.");
            SendRelease(evaded: true);
            return;
        }

        // The victim is forced into tumbling and kept there, and the short overrides below are
        // renewed every physics step so they never lapse mid-drag.
        if (!tumble.isTumbling)
        {
            tumble.TumbleRequest(true, false);
        }

        tumble.TumbleOverrideTime(1f);
        victim.FallDamageResetSet(0.1f);
        tumble.physGrabObject.OverrideMass(1f, 0.1f);
        tumble.physGrabObject.OverrideDrag(0.5f, 0.1f);
        tumble.physGrabObject.OverrideAngularDrag(1f, 0.1f);

        // During the coil the victim is only held.
        if (Time.time - stateTime < CoilSeconds)
        {
            return;
        }

        Vector3 position = tumble.transform.position;
        // Skips every waypoint within 1.5 m, so a victim thrown ahead does not get pulled back to
        // passed points.
        while (pathIndex < path.Count && Vector3.Distance(position, path[pathIndex]) < 1.5f)
        {
            pathIndex++;
        }

        if (pathIndex >= path.Count)
        {
            return;
        }

        // Someone holding on slows the drag.
        float heldScale = grabbers > 0 ? 0.5f : 1f;
        // Doubles at full aggression and halves while someone holds on. The impulse below is
        // halved again in that case.
        float speed = Plugin.DragSpeed.Value * heldScale * (1f + Mathf.Clamp01(visualAggression)) * SpeedScale;
        Vector3 follow = SemiFunc.PhysFollowPosition(position, path[pathIndex], tumble.physGrabObject.rbVelocity, speed);
        tumble.rb.AddForce(follow * (10f * Time.fixedDeltaTime * heldScale), ForceMode.Impulse);

        // Props on the way are hurled aside and broken too. Server side only.
        SmashAround(position, 1.1f, (path[pathIndex] - position).normalized);

        float clumsy = Plugin.Clumsiness.Value * ClumsyScale;
        if (Time.time >= nextJolt)
        {
            // A quick jolt in a random, mostly upward direction.
            nextJolt = Time.time + UnityEngine.Random.Range(0.2f, 0.5f) / Mathf.Sqrt(ClumsyScale);
            Vector3 whip = UnityEngine.Random.onUnitSphere;
            whip.y = Mathf.Abs(whip.y) + 0.3f;
            tumble.rb.AddForce(whip.normalized * clumsy * 1.3f, ForceMode.Impulse);
            tumble.rb.AddTorque(UnityEngine.Random.onUnitSphere * clumsy * 2f, ForceMode.Impulse);
        }

        // A harder whip, aimed at a nearby wall when there is one.
        if (Time.time >= nextWhip)
        {
            nextWhip = Time.time + UnityEngine.Random.Range(0.8f, 1.6f) / ClumsyScale;
            tumble.rb.AddForce(WhipDirection(position) * clumsy * 2f, ForceMode.Impulse);
            tumble.rb.AddTorque(UnityEngine.Random.onUnitSphere * clumsy * 3f, ForceMode.Impulse);
        }
    }

    /// <summary>
    /// Both scales are 1 on the first spawn and grow linearly with each later spawn. SpeedScale is
    /// capped at 2 and ClumsyScale at 3; for example, a per-spawn step of 0.25 gives 1.5 on the
    /// third spawn.
    /// </summary>
    private float SpeedScale => Mathf.Min(1f + Plugin.SpeedPerSpawn.Value * Mathf.Max(0, spawns - 1), 2f);
    private float ClumsyScale => Mathf.Min(1f + Plugin.ClumsinessPerSpawn.Value * Mathf.Max(0, spawns - 1), 3f);

    /// <summary>
    /// Casts eight horizontal rays 45 degrees apart from a random heading, up to 4 m. In 70% of
    /// cases it aims at the nearest wall, tilted slightly upward; otherwise it picks straight up
    /// 60% of the time and straight down the rest.
    /// </summary>
    private static Vector3 WhipDirection(Vector3 from)
    {
        float nearest = float.MaxValue;
        Vector3 toWall = Vector3.zero;
        float start = UnityEngine.Random.Range(0f, 360f);
        for (int i = 0; i < 8; i++)
        {
            Vector3 direction = Quaternion.Euler(0f, start + i * 45f, 0f) * Vector3.forward;
            if (Physics.Raycast(from, direction, out RaycastHit hit, 4f, TentaclePath.WallMask, QueryTriggerInteraction.Ignore) && hit.distance < nearest)
            {
                nearest = hit.distance;
                toWall = direction;
            }
        }

        if (toWall != Vector3.zero && UnityEngine.Random.value < 0.7f)
        {
            return (toWall + Vector3.up * 0.2f).normalized;
        }

        return UnityEngine.Random.value < 0.6f ? Vector3.up : Vector3.down;
    }

    // Only called where the decision was made, on the master client.
    private void SendRelease(bool evaded = false)
    {
        if (evaded)
        {
            aggression = Mathf.Min(1f, aggression + Plugin.AggressionStep.Value);
            Plugin.Log.LogInfo($"Tentakeln blev undviken. Ilska: {aggression:0.00}.");
        }

        if (victim != null)
        {
            Send(EventRelease, victim.photonView.ViewID);
        }

        OnRelease();
    }

    // To all other clients; the sender has already applied the change itself.
    private static void Send(byte code, object content, bool reliable = true)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            return;
        }

        PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
    }

    /// <summary>
    /// Each case checks the payload's exact shape and types, so a malformed or unknown payload is
    /// silently ignored.
    /// </summary>
    private static void OnEvent(EventData eventData)
    {
        if (instance == null)
        {
            return;
        }

        switch (eventData.Code)
        {
            // The stalk is dropped when the view id no longer resolves to a player.
            case EventStalk when eventData.CustomData is object[] { Length: 4 } message
                && message[0] is int viewID && message[1] is float[] path && message[2] is float[] start && message[3] is float amount
                && FindPlayer(viewID) is { } target:
                instance.OnStalk(target, Unflatten(path), Unflatten(start)[0], amount);
                break;
            case EventGrab when eventData.CustomData is object[] { Length: 3 } message
                && message[0] is int viewID && message[1] is float[] path && message[2] is float amount
                && FindPlayer(viewID) is { } target:
                instance.OnGrab(target, Unflatten(path), amount);
                break;
            case EventTip when eventData.CustomData is float[] { Length: 4 } tip:
                instance.tip = new Vector3(tip[0], tip[1], tip[2]);
                instance.visualAggression = tip[3];
                break;
            case EventRelease:
                instance.OnRelease();
                break;
            case EventHiss when eventData.CustomData is float[] { Length: 3 } at:
                TentacleSounds.PlayHiss(new Vector3(at[0], at[1], at[2]));
                break;
            // The lit flag shares the hiss code and is told apart from the one-shot hiss only by
            // its array length.
            case EventHiss when eventData.CustomData is float[] { Length: 1 } lit:
                instance.hissLit = lit[0] > 0.5f;
                break;
        }
    }

    /// <summary>
    /// Returns null for unknown view ids and for views without a PlayerAvatar.
    /// </summary>
    private static PlayerAvatar? FindPlayer(int viewID)
    {
        PhotonView view = PhotonView.Find(viewID);
        return view == null ? null : view.GetComponent<PlayerAvatar>();
    }

    /// <summary>
    /// Packs points as x, y, z triples, since the Photon payload carries float arrays rather than
    /// Vector3 lists.
    /// </summary>
    private static float[] Flatten(List<Vector3> points)
    {
        float[] result = new float[points.Count * 3];
        for (int i = 0; i < points.Count; i++)
        {
            result[i * 3] = points[i].x;
            result[i * 3 + 1] = points[i].y;
            result[i * 3 + 2] = points[i].z;
        }

        return result;
    }

    private static float[] Flatten(Vector3 point) => [point.x, point.y, point.z];

    /// <summary>
    /// Reads whole triples only, so leftover floats at the end are dropped and an empty array gives
    /// an empty list.
    /// </summary>
    private static List<Vector3> Unflatten(float[] flat)
    {
        List<Vector3> result = [];
        for (int i = 0; i + 2 < flat.Length; i += 3)
        {
            result.Add(new Vector3(flat[i], flat[i + 1], flat[i + 2]));
        }

        return result;
    }

    /// <summary>
    /// Shared by the master and every client. It resets all stalk state and starts the trail at the
    /// wake point, so every client grows its body from the same origin.
    /// </summary>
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

    /// <summary>
    /// The stalk trail is kept. Drawing switches to the coil and the route ahead, and the jolt
    /// timers are set to fire once the coil completes.
    /// </summary>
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
        // The coil comes first: jolts and whips start after it.
        nextJolt = Time.time + CoilSeconds;
        nextWhip = Time.time + CoilSeconds + 0.3f;
    }

    private void OnRelease()
    {
        // A repeated release, such as the master's own event arriving late, is ignored, so the
        // retract animation is not restarted.
        if (state == State.Idle || state == State.Retract)
        {
            return;
        }

        retractShape.Clear();
        // Snapshots the body as last drawn, so the retract shrinks exactly what was on screen.
        retractShape.AddRange(shape);
        state = State.Retract;
        stateTime = Time.time;
        victim = null;
    }

    /// <summary>
    /// Adds a point only when it lies at least TrailSpacing from the newest one, so the trail stays
    /// sparse.
    /// </summary>
    private void ExtendTrail(Vector3 point)
    {
        if (trail.Count == 0 || Vector3.Distance(trail[^1], point) >= TrailSpacing)
        {
            trail.Add(point);
        }
    }

    private void Draw()
    {
        shape.Clear();
        switch (state)
        {
            case State.Stalk:
                // The master client draws the real tip; elsewhere the shown tip eases toward the
                // last one received.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    shownTip = tip;
                }
                else
                {
                    // Closes about a tenth of the gap every frame at 100 fps, hiding the 10 Hz tip
                    // updates.
                    shownTip = Vector3.Lerp(shownTip, tip, Time.deltaTime * 10f);
                    // When the shown tip has pulled back toward the wake point past the newest
                    // trail point, that point is dropped. This mirrors the master's retreat
                    // without a dedicated event.
                    if (trail.Count > 1 && Vector3.Distance(shownTip, trail[0]) < Vector3.Distance(trail[^1], trail[0]) - TrailSpacing)
                    {
                        trail.RemoveAt(trail.Count - 1);
                    }

                    ExtendTrail(shownTip);
                }

                // The tip comes first, then the trail from newest to oldest, so shape runs from
                // the tip to the wake point.
                shape.Add(shownTip);
                for (int i = trail.Count - 1; i >= 0; i--)
                {
                    shape.Add(trail[i]);
                }

                break;
            case State.Grab:
                if (victim != null)
                {
                    AddCoil(BodyCenter(victim), Mathf.Clamp01((Time.time - stateTime) / CoilSeconds));
                    // Only the part of the route ahead of the victim is drawn.
                    List<Vector3> ahead = TentaclePath.Ahead(path, shape[^1], ReachLength);
                    for (int i = 1; i < ahead.Count; i++)
                    {
                        shape.Add(ahead[i]);
                    }
                }

                break;
            case State.Retract:
            {
                // Each frame the sampled part starts further along the snapshot, so the body is
                // eaten from the tip toward the base over 1.5 s, and then the state returns to
                // Idle.
                float progress = Mathf.Clamp01((Time.time - stateTime) / RetractSeconds);
                if (progress >= 1f || retractShape.Count < 2)
                {
                    state = State.Idle;
                }
                else
                {
                    float length = TentaclePath.Length(retractShape);
                    for (int i = 0; i <= 16; i++)
                    {
                        shape.Add(TentaclePath.Sample(retractShape, Mathf.Lerp(length * progress, length, i / 16f)));
                    }
                }

                break;
            }
        }

        UpdateAudio();
        // With fewer than two points nothing is drawn and the line is cleared.
        if (shape.Count < 2)
        {
            line!.positionCount = 0;
            return;
        }

        Render();
    }

    private void UpdateAudio()
    {
        ambientVoice!.Active = state != State.Idle && shape.Count > 0;
        if (shape.Count > 0)
        {
            // The ambient sound sits at the body's far end (shape[^1]), not at the tip.
            ambientVoice.Transform.position = shape[^1];
        }

        ambientVoice.Volume = Plugin.AmbientVolume.Value;
        ambientVoice.Pitch = Plugin.AmbientPitch.Value;
        ambientVoice.Update();

        // While grabbing: the drag sound at the victim.
        dragVoice!.Active = state == State.Grab && victim != null;
        if (dragVoice.Active)
        {
            dragVoice.Transform.position = BodyCenter(victim!);
        }

        dragVoice.Volume = Plugin.DragVolume.Value;
        // The drag pitch rises by up to 15% at full aggression.
        dragVoice.Pitch = Plugin.DragPitch.Value * (1f + 0.15f * Mathf.Clamp01(visualAggression));
        dragVoice.Update();
    }

    /// <summary>
    /// Draws a spiral around the victim that descends from 0.45 m above the center to 0.45 m below
    /// it. At amount 1 it makes 2.25 turns over 24 segments. At amount 0 it gives three points
    /// stacked vertically. The whole spiral spins at 0.6 turns per second.
    /// </summary>
    private void AddCoil(Vector3 center, float amount)
    {
        const float LoopsPerSecond = 0.6f;
        const float Radius = 0.42f;
        const float Height = 0.9f;

        float loops = 2.25f * amount;
        int points = Mathf.Max(2, Mathf.CeilToInt(24f * amount));
        float start = Time.time * LoopsPerSecond;
        for (int i = 0; i <= points; i++)
        {
            float fraction = i / (float)points;
            float angle = start + fraction * loops * Mathf.PI * 2f;
            Vector3 offset = new(Mathf.Cos(angle) * Radius, Height / 2f - fraction * Height, Mathf.Sin(angle) * Radius);
            shape.Add(center + offset);
        }
    }

    private void Render()
    {
        float length = TentaclePath.Length(shape);
        float anger = Mathf.Clamp01(visualAggression);
        // One point per half metre, clamped to 48 to 256; for example a 40 m body gets 80 points.
        int points = Mathf.Clamp(Mathf.CeilToInt(length / 0.5f), LinePoints, 256);
        line!.positionCount = points;
        // It waves faster while grabbing than while stalking, and up to four times faster at full
        // aggression.
        float waveFrequency = (state == State.Stalk ? 1.6f : 3.5f) * (1f + 3f * anger);

        // Twitches: every so often a short jolt somewhere along the body.
        float now = Time.time;
        if (anger > 0f && now >= nextTwitch)
        {
            // Twitches come more often as anger rises: at anger 1 the gap is 0.036 to 0.18 s.
            nextTwitch = now + UnityEngine.Random.Range(0.06f, 0.3f) * (1.6f - anger);
            twitchStart = now;
            twitchCenter = UnityEngine.Random.value;
            twitchOffset = UnityEngine.Random.onUnitSphere * (0.15f + 0.45f * anger);
        }

        float age = now - twitchStart;
        // Each twitch fades linearly over 0.15 s.
        float decay = age < 0.15f ? 1f - age / 0.15f : 0f;

        for (int i = 0; i < points; i++)
        {
            float t = i / (float)(points - 1);
            Vector3 pos = TentaclePath.Sample(shape, t * length);
            // 0 within the first 1.5 m of the tip, rising to 1 at 5.5 m, so the tip stays steady
            // while the rest of the body waves freely.
            float far = Mathf.Clamp01((t * length - 1.5f) / 4f);

            float phase = now * waveFrequency + t * 7f;
            pos += new Vector3(Mathf.Sin(phase), Mathf.Sin(phase * 1.3f + 1f) * 0.6f, Mathf.Cos(phase * 0.8f)) * (0.03f + 0.35f * far);

            if (anger > 0f)
            {
                // Mad body: amplified waving plus random quick twitches.
                float jitterPhase = now * (18f + 22f * anger);
                Vector3 jitter = new(
                    Mathf.PerlinNoise(jitterPhase, i * 0.37f) - 0.5f,
                    Mathf.PerlinNoise(i * 0.53f, jitterPhase) - 0.5f,
                    Mathf.PerlinNoise(jitterPhase + 31.7f, i * 0.71f) - 0.5f);
                pos += jitter * (0.35f * anger * (0.25f + far));

                // A bell shape centred on the twitch's position along the body, about 0.12 of the
                // length wide.
                float near = Mathf.Exp(-Mathf.Pow((t - twitchCenter) / 0.12f, 2f));
                pos += twitchOffset * (decay * near * (0.3f + 0.7f * far));
            }

            line!.SetPosition(i, pos);
        }
    }

    private enum State { Idle, Stalk, Grab, Retract }
}
