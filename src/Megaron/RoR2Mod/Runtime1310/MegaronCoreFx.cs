/*
 * Shows each client the meltdown warnings, danger zones, countdowns, explosions and detonation
 * cue, keyed by network ids. Receive picks the handling by message kind. Health warnings are keyed
 * by owner id. Danger zones and countdown effects are keyed by core id, and an explosion is
 * accepted once per core. Every effect object hangs under a root that is built on demand. That
 * root's MegaronCoreClientRuntime draws the HUD each frame and calls SceneEnded when it is
 * destroyed, which empties all tables. MegaronHealthClientMonitor polls local health and sends the
 * results through the same Receive path used for networked messages.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronCoreFx
    {
        /// <summary>
        /// Built on first access to Root and set to null in SceneEnded, so the next access after a
        /// scene ends builds a new root.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Keyed by the owner body's netId value. An entry may hold a destroyed or stopped effect,
        /// so each lookup checks both.
        /// </summary>
        private static readonly Dictionary<uint, MegaronCoreWarningFx> warnings=
            new Dictionary<uint,MegaronCoreWarningFx>();
        private static readonly Dictionary<uint, MegaronCoreCountdownFx> cores=
            new Dictionary<uint,MegaronCoreCountdownFx>();
        private static readonly Dictionary<uint, MegaronCoreDangerZone> danger=
            new Dictionary<uint,MegaronCoreDangerZone>();
        /// <summary>
        /// Core ids whose explosion has spawned. Countdown or Voice messages that arrive later for
        /// the same core are ignored until SceneEnded clears the set, so a stale heartbeat cannot
        /// bring its effects back.
        /// </summary>
        private static readonly HashSet<uint> exploded=new HashSet<uint>();
        /// <summary>
        /// Core ids whose detonation cue has started, which limits the cue to once per core until
        /// SceneEnded.
        /// </summary>
        private static readonly HashSet<uint> voiced=new HashSet<uint>();
        /// <summary>
        /// Kept so SceneEnded can release voices that are still playing. Destroyed entries are
        /// pruned on each add.
        /// </summary>
        private static readonly List<MegaronAudioVoice> singleSounds=
            new List<MegaronAudioVoice>();
        /// <summary>
        /// Set after the first logged failure so a repeating error is logged once rather than on
        /// every poll. SceneEnded clears it.
        /// </summary>
        private static bool healthVisualError;

        internal static Transform Root
        {
            get
            {
                // Unity's bool conversion is false for a destroyed object too, so a root destroyed
                // from outside is rebuilt here.
                if(!root)
                {
                    root=new GameObject("Megaron scene core effects");
                    root.AddComponent<MegaronCoreClientRuntime>();
                }
                return root.transform;
            }
        }

        /// <summary>
        /// Resolves a netId value to a body, and id 0 gives null. It first asks the server table
        /// (on a host) or the client scene table, then scans every live body for a NetworkIdentity
        /// with the same id.
        /// </summary>
        internal static CharacterBody Body(uint id)
        {
            if(id==0u) return null;
            var net=new NetworkInstanceId(id);
            GameObject local=NetworkServer.active
                ? NetworkServer.FindLocalObject(net)
                : ClientScene.FindLocalObject(net);
            if(local) return local.GetComponent<CharacterBody>();
            foreach(var body in CharacterBody.readOnlyInstancesList)
            {
                if(!body) continue;
                var identity=body.GetComponent<NetworkIdentity>();
                if(identity && identity.netId.Value==id) return body;
            }
            return null;
        }

        /// <summary>
        /// Checks only living bodies that carry MegaronCoreMonitor and have a nonzero netId. A
        /// Healthy level stops that owner's warning. Any other level is packed into a Warning
        /// message and handled locally by Receive, the same way as a networked one.
        /// </summary>
        internal static void RefreshHealthWarnings()
        {
            foreach(var body in CharacterBody.readOnlyInstancesList)
            {
                if(!body || !body.GetComponent<MegaronCoreMonitor>() ||
                    !body.healthComponent || !body.healthComponent.alive) continue;
                var identity=body.GetComponent<NetworkIdentity>();
                if(!identity || identity.netId.Value==0u) continue;

                MegaronCoreWarning level=MegaronCoreRules.Warning(
                    MegaronCoreWarning.Healthy,
                    body.healthComponent.combinedHealthFraction);
                if(level==MegaronCoreWarning.Healthy)
                {
                    StopWarning(identity.netId.Value);
                    continue;
                }

                try
                {
                    Receive(new MegaronCoreMessage
                    {
                        Kind=MegaronCoreKind.Warning,
                        Owner=identity.netId.Value,
                        Warning=(byte)level,
                        Position=body.corePosition,
                        Scale=MegaronConfig.EffectiveScale
                    });
                }
                catch(Exception error)
                {
                    // After the first failure, later failures skip silently to the next body.
                    if(healthVisualError) continue;
                    healthVisualError=true;
                    MegaronPlugin.Log.LogError(
                        "Megaron local health effects failed; next health check will retry: "+error);
                }
            }
        }

        /// <summary>
        /// Warning and Cancel are handled before the owner lookup. For other kinds, a missing or
        /// dead owner has its health smoke stopped first. Explosion tears down the zone and
        /// countdown and spawns the bomb. Countdown and Voice build the zone and countdown on first
        /// sight with Begin, then call Synchronize with the message Age on every message so the
        /// effects follow the server clock.
        /// </summary>
        internal static void Receive(MegaronCoreMessage message)
        {
            if(message.Kind==MegaronCoreKind.Warning)
            {
                if(message.Warning==(byte)MegaronCoreWarning.Healthy)
                {
                    StopWarning(message.Owner);
                    return;
                }

                MegaronCoreWarningFx warning;
                // A stopped warning is never reused; a new one is created in its place.
                if(!warnings.TryGetValue(message.Owner,out warning) ||
                    !warning || warning.Stopped)
                {
                    warning=New("Megaron health smoke").AddComponent<MegaronCoreWarningFx>();
                    warnings[message.Owner]=warning;
                }
                warning.Refresh(message);
                return;
            }

            if(message.Kind==MegaronCoreKind.Cancel)
            {
                MegaronCoreCountdownFx cancelled;
                if(cores.TryGetValue(message.Core,out cancelled) && cancelled)
                    UnityEngine.Object.Destroy(cancelled.gameObject);
                // The key is removed even if the effect was already destroyed, so no stale key
                // remains.
                cores.Remove(message.Core);
                StopDanger(message.Core);
                return;
            }

            CharacterBody ownerBody=Body(message.Owner);
            if(!ownerBody || !ownerBody.healthComponent || !ownerBody.healthComponent.alive)
                StopWarning(message.Owner);

            if(message.Kind==MegaronCoreKind.Explosion)
            {
                // HashSet.Add returns false on a repeat, so a duplicate Explosion does nothing.
                if(!exploded.Add(message.Core)) return;
                StopDanger(message.Core);
                MegaronCoreCountdownFx countdown;
                if(cores.TryGetValue(message.Core,out countdown) && countdown)
                    UnityEngine.Object.Destroy(countdown.gameObject);
                cores.Remove(message.Core);
                MegaronMegaBombFx.Spawn(message.Core,message.Position,Root);
                return;
            }
            if(exploded.Contains(message.Core)) return;

            MegaronCoreDangerZone zone;
            if(!danger.TryGetValue(message.Core,out zone) || !zone)
            {
                zone=New("Megaron 250 m evacuation warning")
                    .AddComponent<MegaronCoreDangerZone>();
                danger[message.Core]=zone;
                zone.Begin(message);
            }
            zone.Synchronize(message.Age);

            if(message.Kind==MegaronCoreKind.Voice) PlayVoice(message);

            MegaronCoreCountdownFx fx;
            if(!cores.TryGetValue(message.Core,out fx) || !fx)
            {
                fx=New("Megaron unstable energy core").AddComponent<MegaronCoreCountdownFx>();
                cores[message.Core]=fx;
                fx.Begin(message);
            }
            fx.Synchronize(message.Age);
            // A heartbeat at or past the countdown also tries the cue, so a client that missed the
            // Voice message still hears it. The voiced set stops it from playing twice.
            if(message.Age>=MegaronCoreRules.Countdown) PlayVoice(message);
        }

        /// <summary>
        /// Gives up once Age passes Countdown plus voiceSeconds, or if this core already played.
        /// The start offset is Age minus Countdown, floored at 0. For example, with Countdown 50
        /// and Age 52, playback starts 2 s into the cue.
        /// </summary>
        internal static void PlayVoice(MegaronCoreMessage message)
        {
            if(message.Age>=MegaronCoreRules.Countdown+MegaronCorePlan.Data.voiceSeconds
                || !voiced.Add(message.Core)) return;
            Sound("CoreDetonate",message.Position,1f,
                Mathf.Max(0f,message.Age-MegaronCoreRules.Countdown));
        }

        private static void Sound(string cue,Vector3 position,float gain,float offset=0f)
        {
            MegaronAudioVoice voice=MegaronAudio.Play(cue,position,
                false,null,gain,true,1f,offset);
            if(voice) singleSounds.Add(voice);
            singleSounds.RemoveAll(v=>!v);
        }

        /// <summary>
        /// The parent is set with worldPositionStays false, and every effect lives under Root so it
        /// goes away with the root.
        /// </summary>
        internal static GameObject New(string name)
        {
            var value=new GameObject(name);
            value.transform.SetParent(Root,false);
            return value;
        }

        /// <summary>
        /// Calls Stop instead of destroying, so the effect ends by itself. The table entry is
        /// dropped either way.
        /// </summary>
        private static void StopWarning(uint owner)
        {
            MegaronCoreWarningFx warning;
            if(warnings.TryGetValue(owner,out warning) && warning) warning.Stop();
            warnings.Remove(owner);
        }

        private static void StopDanger(uint core)
        {
            MegaronCoreDangerZone zone;
            if(danger.TryGetValue(core,out zone) && zone)
                UnityEngine.Object.Destroy(zone.gameObject);
            danger.Remove(core);
        }

        /// <summary>
        /// Stacks 40 px boxes 42 px apart, starting at 12% of screen height, centred, with width
        /// capped at 800 or the screen width minus 32. A 1920 px screen gives width 800 at x 560.
        /// It draws one box per zone, then one per living local user, and stops after four zones.
        /// Remaining time is rounded up, so 12.3 s shows "13 s".
        /// </summary>
        internal static void DrawCountdowns()
        {
            int count=0;
            int zonesDrawn=0;
            float width=Mathf.Min(800f,Screen.width-32f);
            float x=(Screen.width-width)*0.5f;
            float y=Screen.height*0.12f;
            GUIStyle badge=new GUIStyle(GUI.skin.box)
            {
                alignment=TextAnchor.MiddleCenter,
                fontSize=19,fontStyle=FontStyle.Bold
            };
            foreach(MegaronCoreDangerZone zone in danger.Values)
            {
                if(!zone) continue;
                GUI.color=new Color(1f,.3f,.17f,1f);
                string timing=zone.Age<MegaronCoreRules.Countdown
                    ? Mathf.CeilToInt(MegaronCoreRules.Countdown-zone.Age).ToString()+" s"
                    : "DETONATE";
                GUI.Box(new Rect(x,y+count++*42f,width,40f),
                    "CORE MELTDOWN — "+timing+"  |  250 m BLAST  |  FRIENDLY FIRE",
                    badge);

                int player=0;
                foreach(LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                {
                    player++;
                    CharacterBody body=user.cachedBody;
                    if(!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    float meters=zone.EscapeDistance(body.corePosition);
                    // A NaN distance means the zone gave no usable escape distance, so no row is
                    // drawn.
                    if(float.IsNaN(meters)) continue;
                    bool safe=meters<=0f;
                    GUI.color=safe ? new Color(.3f,1f,.55f,1f)
                        : new Color(1f,.75f,.15f,1f);
                    // The player prefix appears only when more than one local user exists.
                    string playerLabel=LocalUserManager.readOnlyLocalUsersList.Count>1
                        ? "PLAYER "+player+" — " : "";
                    GUI.Box(new Rect(x,y+count++*42f,width,40f),
                        playerLabel+(safe
                            ? "SAFE — OUTSIDE THE BLAST"
                            : "EVACUATE — "+Mathf.CeilToInt(meters)+" m TO SAFETY  |  FOLLOW GREEN BEAM"),
                        badge);
                }
                if(++zonesDrawn>=4) break;
            }
            // Resets the colour so other OnGUI drawing is not tinted.
            GUI.color=Color.white;
        }

        /// <summary>
        /// The object casts compare references and bypass Unity's destroyed-equals-null rule, so a
        /// call from an old root's OnDestroy is ignored once another root (or none) is current. The
        /// root is set to null here without being destroyed; Shutdown handles that.
        /// </summary>
        internal static void SceneEnded(GameObject expected=null)
        {
            if((object)expected!=null && (object)root!=(object)expected) return;

            foreach(MegaronCoreWarningFx value in warnings.Values)
                if(value) UnityEngine.Object.Destroy(value.gameObject);
            foreach(MegaronCoreCountdownFx value in cores.Values)
                if(value) UnityEngine.Object.Destroy(value.gameObject);
            foreach(MegaronCoreDangerZone value in danger.Values)
                if(value) UnityEngine.Object.Destroy(value.gameObject);
            foreach(MegaronAudioVoice value in singleSounds)
                if(value) value.Release();

            warnings.Clear();
            cores.Clear();
            danger.Clear();
            singleSounds.Clear();
            exploded.Clear();
            voiced.Clear();
            MegaronMegaBombFx.ResetScene();
            root=null;
            healthVisualError=false;
            MegaronCoreMessage.Reset();
        }

        /// <summary>
        /// Keeps the root before SceneEnded sets it to null, then destroys it. That root's own
        /// OnDestroy then finds no match and returns.
        /// </summary>
        internal static void Shutdown()
        {
            GameObject old=root;
            SceneEnded();
            if(old) UnityEngine.Object.Destroy(old);
        }
    }

    /// <summary>
    /// Draws the HUD only while a run exists, and destroys itself once the run is gone, which
    /// triggers the scene cleanup.
    /// </summary>
    public sealed class MegaronCoreClientRuntime : MonoBehaviour
    {
        private void OnGUI()
        {
            if(Run.instance) MegaronCoreFx.DrawCountdowns();
        }

        private void Update()
        {
            if(!Run.instance) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            MegaronCoreFx.SceneEnded(gameObject);
        }
    }

    /// <summary>A cheap every-client health poll.</summary>
    public sealed class MegaronHealthClientMonitor : MonoBehaviour
    {
        /// <summary>
        /// Time.time of the next poll. Each poll sets it 0.2 s ahead, giving about five checks a
        /// second.
        /// </summary>
        private float nextHealthCheck;

        private void Update()
        {
            if(!Run.instance) return;
            if(Time.time<nextHealthCheck) return;
            nextHealthCheck=Time.time+.2f;
            MegaronCoreFx.RefreshHealthWarnings();
        }
    }
}
