/*
 * Runs each meltdown on the server from the death of a monitored body until its blast. A death
 * creates an Entry with a clock and a snapshot of position, angles and damage. While any entry for
 * a master is alive, that master's preventGameOver is held true through a counted Hold. Each
 * FixedUpdate advances every clock and broadcasts Voice and Explosion when due; an Explosion also
 * deals damage once and removes the dead body. Countdown heartbeats go out every 0.75 s until the
 * blast. Entries are removed on Complete, or cancelled when the run or scene changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Unity runs this component's callbacks before those of default-order components.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class MegaronCoreManager : MonoBehaviour
    {
        /// <summary>
        /// Counts the live meltdowns for one master. Original is the value restored when the last
        /// one releases.
        /// </summary>
        private sealed class Hold
        {
            internal CharacterMaster Master;
            internal bool Original;
            internal int Count;
        }

        /// <summary>
        /// Captured at death so broadcasts and the blast do not depend on the body still existing.
        /// </summary>
        private sealed class Entry
        {
            internal uint Id,OwnerId;
            internal CharacterBody Body;
            internal CharacterMaster Master;
            internal Run Run;
            internal int SceneHandle;
            internal string SceneName;
            internal Vector3 Position,Angles;
            internal float Scale,Damage,Yaw,Pitch,Heartbeat;
            internal MegaronCoreClock Clock;
            internal TeamIndex Team;
        }

        private MegaronDeathSubscription deathSubscription;
        private static MegaronCoreManager instance;
        /// <summary>
        /// Pre-incremented, so the first id issued is 1. It is static, so ids continue across
        /// manager instances.
        /// </summary>
        private static uint nextCore;
        private readonly Dictionary<uint,Entry> entries=new Dictionary<uint,Entry>();
        private readonly Dictionary<CharacterMaster,Hold> holds=
            new Dictionary<CharacterMaster,Hold>();
        /// <summary>
        /// Reused by each blast and cleared at its start. It is keyed by HealthComponent, so one
        /// component found through more than one body is hit once.
        /// </summary>
        private readonly HashSet<HealthComponent> hitOnce=new HashSet<HealthComponent>();

        /// <summary>
        /// The most recently awakened manager becomes the static instance that BeginDeath uses.
        /// </summary>
        private void Awake()
        {
            instance=this;
            deathSubscription=MegaronDeathSubscription.Bind(OnCharacterDeath);
            Run.onRunDestroyGlobal+=OnRunDestroyed;
        }

        /// <summary>
        /// Reacts only to deaths of bodies with MegaronCoreMonitor. Errors are logged, not passed
        /// on to the event source.
        /// </summary>
        private void OnCharacterDeath(DamageReport report)
        {
            try
            {
                if(report!=null && report.victimBody &&
                    report.victimBody.GetComponent<MegaronCoreMonitor>())
                    BeginDeath(report.victimBody);
            }
            catch(Exception error)
            {
                MegaronPlugin.Log.LogError(
                    "Megaron core death event failed: "+error);
            }
        }

        /// <summary>
        /// Runs only on the server, during a run, for a dead body. It throws if no manager exists.
        /// Latch lets a body start at most one meltdown; if Begin fails, Unlatch lets a later
        /// attempt retry, and the error is rethrown.
        /// </summary>
        internal static void BeginDeath(CharacterBody body)
        {
            if(!NetworkServer.active || !Run.instance || !body ||
                !body.healthComponent || body.healthComponent.alive) return;
            if(!instance)
                throw new InvalidOperationException(
                    "Megaron core runtime is unavailable.");
            var monitor=body.GetComponent<MegaronCoreMonitor>();
            if(!monitor || !monitor.Latch()) return;
            try { instance.Begin(body,monitor); }
            catch { monitor.Unlatch(); throw; }
        }

        private void Begin(CharacterBody body,MegaronCoreMonitor monitor)
        {
            var model=body.GetComponent<ModelLocator>();
            var driver=body.GetComponent<MegaronBodyDriver>();
            var net=body.GetComponent<NetworkIdentity>();
            var entry=new Entry
            {
                Id=++nextCore,
                OwnerId=net ? net.netId.Value : 0u,
                Body=body,
                Master=body.master,
                Run=Run.instance,
                SceneHandle=SceneManager.GetActiveScene().handle,
                SceneName=SceneManager.GetActiveScene().name,
                Position=body.transform.position,
                Scale=MegaronConfig.EffectiveScale,
                Angles=model && model.modelBaseTransform
                    ? model.modelBaseTransform.eulerAngles
                    : body.transform.eulerAngles,
                Damage=MegaronCoreRules.Damage(body.damage),
                Team=body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                Clock=new MegaronCoreClock(MegaronCorePlan.Data.voiceSeconds)
            };
            // Turret yaw and gun pitch come from the rig's local angles, and each is 0 when its
            // part is missing.
            if(driver && driver.Rig)
            {
                entry.Yaw=driver.Rig.turretYaw
                    ? driver.Rig.turretYaw.localEulerAngles.y : 0f;
                entry.Pitch=driver.Rig.gunPitch
                    ? driver.Rig.gunPitch.localEulerAngles.x : 0f;
            }
            // Links the body to this meltdown; DestroyDeadBody removes the body only while this
            // link still matches.
            monitor.DeathCore=entry.Id;
            entries.Add(entry.Id,entry);
            Acquire(entry.Master);
            monitor.ClearWarning();
            Broadcast(entry,MegaronCoreKind.Countdown);
            MegaronPlugin.Log.LogInfo("Megaron meltdown "+entry.Id+
                ": 50 s countdown, voice "+
                MegaronCorePlan.Data.voiceSeconds+" s, blast damage="+
                entry.Damage+", radius=250 m.");
        }

        /// <summary>
        /// The first hold on a master reads preventGameOver (a non-bool counts as false), stores it
        /// as Original and forces it true. Later holds only raise the count.
        /// </summary>
        private void Acquire(CharacterMaster master)
        {
            if(!master) return;
            Hold value;
            if(holds.TryGetValue(master,out value)) { ++value.Count; return; }

            bool original=MegaronApi.Get(master,"preventGameOver") is bool &&
                (bool)MegaronApi.Get(master,"preventGameOver");
            value=new Hold { Master=master, Original=original, Count=1 };
            holds.Add(master,value);
            if(!MegaronApi.TrySet(master,"preventGameOver",true))
                MegaronPlugin.Log.LogWarning(
                    "Megaron could not hold the run open: CharacterMaster.preventGameOver unavailable.");
        }

        /// <summary>
        /// The null check uses a reference compare, so a destroyed master is still removed from
        /// holds. The flag is restored only while the master still exists.
        /// </summary>
        private void Release(CharacterMaster master)
        {
            Hold value;
            if((object)master==null || !holds.TryGetValue(master,out value)) return;
            if(--value.Count>0) return;
            if(master) MegaronApi.TrySet(master,"preventGameOver",value.Original);
            holds.Remove(master);
        }

        private void FixedUpdate()
        {
            Step(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Off the server, cancels everything and does nothing else.
        /// </summary>
        internal void Step(float dt)
        {
            if(!NetworkServer.active)
            {
                // Listen servers can return to menu without OnDestroy.
                if(entries.Count>0) CancelAll();
                return;
            }
            foreach(Hold hold in holds.Values)
            {
                if(!hold.Master) continue;
                object current=MegaronApi.Get(hold.Master,"preventGameOver");
                // If something cleared the flag since the last tick, Original becomes false, so
                // the final release will not restore true.
                if(current is bool && !(bool)current) hold.Original=false;
                MegaronApi.TrySet(hold.Master,"preventGameOver",true);
            }

            // Iterates over a copy because Remove changes the table during the loop. ContainsKey
            // skips entries already removed in this pass.
            foreach(Entry entry in entries.Values.ToArray())
            {
                if(!entries.ContainsKey(entry.Id)) continue;
                // A new run or a different active scene cancels the meltdown, and clients get a
                // Cancel.
                if(!entry.Run || entry.Run!=Run.instance ||
                    entry.SceneHandle!=SceneManager.GetActiveScene().handle)
                {
                    Remove(entry,true); continue;
                }
                MegaronCoreEvents events=entry.Clock.Advance(dt);
                if((events&MegaronCoreEvents.Voice)!=0)
                    Broadcast(entry,MegaronCoreKind.Voice);
                if((events&MegaronCoreEvents.Blast)!=0)
                {
                    Broadcast(entry,MegaronCoreKind.Explosion);
                    // Damage errors are logged so body removal and cleanup still run.
                    try { ApplyDamage(entry); }
                    catch(Exception error)
                    {
                        MegaronPlugin.Log.LogError(
                            "Megaron meltdown "+entry.Id+" damage failed: "+error);
                    }
                    DestroyDeadBody(entry);
                }
                // Completion removes the entry without a Cancel broadcast, so clients keep the
                // core marked as exploded.
                if((events&MegaronCoreEvents.Complete)!=0) { Remove(entry,false); continue; }

                entry.Heartbeat+=dt;
                // Resends Countdown every 0.75 s until the blast has been sent. With a 0.02 s
                // step, that is about every 38 ticks.
                if(!entry.Clock.BlastSent && entry.Heartbeat>=.75f)
                {
                    entry.Heartbeat=0f;
                    Broadcast(entry,MegaronCoreKind.Countdown);
                }
            }
        }

        private static void Broadcast(Entry entry,MegaronCoreKind kind)
        {
            MegaronCoreMessage.Broadcast(new MegaronCoreMessage
            {
                Kind=kind,Scene=entry.SceneName,Core=entry.Id,Owner=entry.OwnerId,
                Position=entry.Position,HullAngles=entry.Angles,Scale=entry.Scale,
                Age=entry.Clock.Age,TurretYaw=entry.Yaw,GunPitch=entry.Pitch
            });
        }

        /// <summary>
        /// Checks server, run and scene again. It hits every living body inside InBlast except
        /// teams None and Neutral, including the meltdown's own team. procCoefficient is 0.
        /// OnHitEnemy fires only for other teams, and OnHitAll fires for every hit that is not
        /// rejected.
        /// </summary>
        private void ApplyDamage(Entry entry)
        {
            if(!NetworkServer.active || entry.Run!=Run.instance ||
                entry.SceneHandle!=SceneManager.GetActiveScene().handle) return;

            hitOnce.Clear();
            // Falls back to the master's current body object, or null when neither exists.
            GameObject attacker=entry.Body
                ? entry.Body.gameObject
                : entry.Master ? entry.Master.GetBodyObject() : null;
            int hit=0;
            // A copy is iterated because TakeDamage can kill bodies while the list is walked.
            foreach(CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if(!body || !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent) continue;
                TeamIndex team=body.teamComponent.teamIndex;
                if(team==TeamIndex.None || team==TeamIndex.Neutral) continue;

                Vector3 delta=body.corePosition-entry.Position;
                if(!MegaronCoreRules.InBlast(delta.x,delta.y,delta.z) ||
                    !hitOnce.Add(body.healthComponent)) continue;
                var damage=new DamageInfo
                {
                    attacker=attacker,
                    inflictor=gameObject,
                    damage=entry.Damage,
                    position=body.corePosition,
                    crit=false,
                    procCoefficient=0f,
                    damageColorIndex=DamageColorIndex.Bleed
                };
                try
                {
                    body.healthComponent.TakeDamage(damage);
                    ++hit;
                    if(!damage.rejected && GlobalEventManager.instance)
                    {
                        if(team!=entry.Team)
                            GlobalEventManager.instance.OnHitEnemy(damage,body.gameObject);
                        GlobalEventManager.instance.OnHitAll(damage,body.gameObject);
                    }
                }
                catch(Exception error)
                {
                    MegaronPlugin.Log.LogError(
                        "Megaron core hit failed for "+body.name+": "+error);
                }
            }
            MegaronPlugin.Log.LogInfo("Megaron meltdown "+entry.Id+
                " detonated once: "+hit+" targets within 250 m, damage="+
                entry.Damage+" (50,000%).");
        }

        /// <summary>
        /// Destroys the body for everyone only if it is still dead and its monitor still points at
        /// this meltdown.
        /// </summary>
        private static void DestroyDeadBody(Entry entry)
        {
            if(!NetworkServer.active || !entry.Body ||
                !entry.Body.healthComponent || entry.Body.healthComponent.alive) return;
            var monitor=entry.Body.GetComponent<MegaronCoreMonitor>();
            if(monitor && monitor.DeathCore==entry.Id)
                NetworkServer.Destroy(entry.Body.gameObject);
        }

        /// <summary>
        /// Does nothing for an entry that was already removed. A Cancel is broadcast only for
        /// cancellations, and the master's hold is always released.
        /// </summary>
        private void Remove(Entry entry,bool canceled)
        {
            if(!entries.Remove(entry.Id)) return;
            if(canceled) Broadcast(entry,MegaronCoreKind.Cancel);
            Release(entry.Master);
        }

        private void OnRunDestroyed(Run run)
        {
            CancelAll();
        }

        private void CancelAll()
        {
            foreach(Entry entry in entries.Values.ToArray())
                Remove(entry,true);
        }

        /// <summary>
        /// Unsubscribes both events, cancels live meltdowns so their holds are restored, and clears
        /// the static instance only if it refers to this manager.
        /// </summary>
        private void OnDestroy()
        {
            if(deathSubscription!=null)
            {
                deathSubscription.Dispose();
                deathSubscription=null;
            }
            Run.onRunDestroyGlobal-=OnRunDestroyed;
            CancelAll();
            if(instance==this) instance=null;
        }
    }
}
