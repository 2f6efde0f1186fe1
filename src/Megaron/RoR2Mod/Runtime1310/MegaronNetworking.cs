/*
 * Runs Megaron's skill casts on the server for the owning player. The client with authority sends
 * a numbered request, and the server checks it and runs the cast; only rejections and teleports
 * get a reply back. Per run, stage and owner connection, the server makes a random token for each
 * body and sends it to the owner every half second; a remote client must hold a matching token and
 * scope before Begin sends anything. Every message carries a scope, and any side whose own scope
 * differs ignores it. Replies are queued and applied in LateUpdate, and a rejection refunds one
 * stock.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// Identifies the run, stage and scene a message belongs to, so a message that arrives after a
/// stage change or a new run does not match and is dropped.
/// </summary>
struct MegaronCastScope {
    internal ulong Seed; internal uint Run, Stage; internal string Scene;
    /// <summary>
    /// Built fresh on each read; with no run every numeric field is 0 and Scene is empty, so all
    /// such scopes match each other.
    /// </summary>
    internal static MegaronCastScope Current { get {
        var run=RoR2.Run.instance; var id=run?run.GetComponent<NetworkIdentity>():null;
        return new MegaronCastScope(){Seed=run?run.seed:0,Run=id?id.netId.Value:0,Stage=(uint)(run?run.stageClearCount:0),
            Scene=SceneInfo.instance&&SceneInfo.instance.sceneDef?SceneInfo.instance.sceneDef.cachedName:""};
    } }
    /// <summary>
    /// All four fields must be equal, including an ordinal string compare of the scene name.
    /// </summary>
    internal bool Matches(MegaronCastScope other){return Seed==other.Seed&&Run==other.Run&&Stage==other.Stage&&Scene==other.Scene;}
    /// <summary>
    /// Field order here must match Read exactly; a null Scene is written as empty, so it reads back
    /// as empty and still matches.
    /// </summary>
    internal void Write(NetworkWriter w){w.Write(Seed);w.Write(Run);w.Write(Stage);w.Write(Scene??"");}
    internal static MegaronCastScope Read(NetworkReader r){return new MegaronCastScope(){Seed=r.ReadUInt64(),Run=r.ReadUInt32(),Stage=r.ReadUInt32(),Scene=r.ReadString()};}
}
/// <summary>
/// Sent from the owning client to the server to start or cancel a cast; Sequence is that client's
/// counter, and Token must echo the value the server last granted.
/// </summary>
public sealed class MegaronSkillRequest : INetMessage { internal uint Owner,Sequence; internal ulong Token; internal MegaronCastScope Scope; internal MegaronCastKind Kind; internal bool Cancel,HasDestination;
 internal Vector3 Aim,Destination; internal float Timing;
 public void Serialize(NetworkWriter w){w.Write(Owner);w.Write(Sequence);w.Write(Token);Scope.Write(w);w.Write((byte)Kind);w.Write(Cancel);w.Write(HasDestination);w.Write(Aim);w.Write(Destination);w.Write(Timing);}
 public void Deserialize(NetworkReader r){Owner=r.ReadUInt32();Sequence=r.ReadUInt32();Token=r.ReadUInt64();Scope=MegaronCastScope.Read(r);Kind=(MegaronCastKind)r.ReadByte();Cancel=r.ReadBoolean();HasDestination=r.ReadBoolean();Aim=r.ReadVector3();Destination=r.ReadVector3();Timing=r.ReadSingle();}
 /// <summary>
 /// Only the server handles this, and only when the request's scope equals the server's current
 /// scope; the owner id is looked up as a server-side network object.
 /// </summary>
 public void OnReceived(){ if(!NetworkServer.active||!Scope.Matches(MegaronCastScope.Current))return; var o=NetworkServer.FindLocalObject(new NetworkInstanceId(Owner));var b=o?o.GetComponent<MegaronSkillRuntime>():null; if(b)b.Receive(this,false); }
}
/// <summary>
/// Sent from the server to the owning client to hand it the token that later requests must carry.
/// </summary>
public sealed class MegaronSkillGrant : INetMessage { internal uint Owner; internal ulong Token; internal MegaronCastScope Scope;
 public void Serialize(NetworkWriter w){w.Write(Owner);w.Write(Token);Scope.Write(w);}
 public void Deserialize(NetworkReader r){Owner=r.ReadUInt32();Token=r.ReadUInt64();Scope=MegaronCastScope.Read(r);}
 /// <summary>
 /// Skipped on the host, where the runtime already holds the token it made itself.
 /// </summary>
 public void OnReceived(){if(NetworkServer.active||!Scope.Matches(MegaronCastScope.Current))return;var o=ClientScene.FindLocalObject(new NetworkInstanceId(Owner));var b=o?o.GetComponent<MegaronSkillRuntime>():null;if(b)b.Grant(this);}
}
/// <summary>
/// Server answer to one request; Sequence lets the client match it to the latest submission of that
/// kind.
/// </summary>
public sealed class MegaronSkillReply : INetMessage { internal uint Owner,Sequence; internal ulong Token; internal MegaronCastScope Scope; internal MegaronCastKind Kind; internal bool Accepted; internal MegaronPlacementCode Reason; internal Vector3 Position;
 public void Serialize(NetworkWriter w){w.Write(Owner);w.Write(Sequence);w.Write(Token);Scope.Write(w);w.Write((byte)Kind);w.Write(Accepted);w.Write((byte)Reason);w.Write(Position);}
 public void Deserialize(NetworkReader r){Owner=r.ReadUInt32();Sequence=r.ReadUInt32();Token=r.ReadUInt64();Scope=MegaronCastScope.Read(r);Kind=(MegaronCastKind)r.ReadByte();Accepted=r.ReadBoolean();Reason=(MegaronPlacementCode)r.ReadByte();Position=r.ReadVector3();}
 public void OnReceived(){if(NetworkServer.active||!Scope.Matches(MegaronCastScope.Current))return;var o=ClientScene.FindLocalObject(new NetworkInstanceId(Owner));var b=o?o.GetComponent<MegaronSkillRuntime>():null;if(b)b.Reply(this);}
}
/// <summary>
/// The negative order runs this component's callbacks before components left at the default order.
/// </summary>
[DefaultExecutionOrder(-400)]
public sealed class MegaronSkillRuntime : MonoBehaviour {
    /// <summary>
    /// submitted holds, per cast kind, the sequence of the newest request that still awaits a
    /// reply; 0 means none. deferred holds replies waiting for LateUpdate.
    /// </summary>
    readonly uint[] submitted=new uint[5]; readonly Queue<MegaronSkillReply> deferred=new Queue<MegaronSkillReply>();
    /// <summary>
    /// On the server, token, scope, connection and run describe the current owner binding; on a
    /// client, token and scope are copied from the last grant.
    /// </summary>
    CharacterBody body; NetworkConnection connection; ulong token; MegaronCastScope scope; uint sequence,lastServerSequence,activeSequence; MegaronCastKind activeKind;
    float age,timing,nextGrant; int fired; bool casting; Vector3 initialAim; Run run;
    void Awake(){body=GetComponent<CharacterBody>();}
    /// <summary>
    /// True only on the instance that controls a player body.
    /// </summary>
    bool Local=>body&&body.isPlayerControlled&&body.hasEffectiveAuthority;
    /// <summary>
    /// A host can always cast; a remote client needs a nonzero granted token whose scope is still
    /// current.
    /// </summary>
    internal static bool Ready(CharacterBody actor){var r=actor?actor.GetComponent<MegaronSkillRuntime>():null;return r&&r.Local&&(NetworkServer.active||(r.token!=0&&r.scope.Matches(MegaronCastScope.Current)));}
    static bool Finite(Vector3 p){return MegaronRules.Finite(p.x)&&MegaronRules.Finite(p.y)&&MegaronRules.Finite(p.z);}
    /// <summary>
    /// Returns the request's sequence, or 0 when nothing was sent. States treat 0 as failure and
    /// leave at once.
    /// </summary>
    internal static uint Begin(CharacterBody actor,MegaronCastKind kind,float timing,Vector3 aim,bool hasDestination=false,Vector3 destination=default){
        var r=actor?actor.GetComponent<MegaronSkillRuntime>():null;if(!r||!Ready(actor))return 0;var id=actor.GetComponent<NetworkIdentity>();if(!id||id.netId.Value==0)return 0;
        // Skips 0 on wraparound, because 0 means no request. Recording the sequence per kind means
        // only the reply to this newest request is accepted.
        uint seq=++r.sequence;if(seq==0)seq=++r.sequence;r.submitted[(byte)kind]=seq;
        var request=new MegaronSkillRequest{Owner=id.netId.Value,Sequence=seq,Token=r.token,Scope=MegaronCastScope.Current,Kind=kind,Timing=timing,Aim=aim,
            HasDestination=hasDestination,Destination=destination};
        // On the host the request goes straight into Receive. If sending fails, a local rejection
        // is queued so LateUpdate still refunds the stock.
        try{ if(NetworkServer.active)r.Receive(request,true); else request.Send(NetworkDestination.Server); }
        catch(Exception e){MegaronPlugin.Log.LogError("Megaron cast request failed: "+e);r.QueueFailure(request);}
        return seq;
    }
    /// <summary>
    /// The server stops the cast only if this sequence is still the active one, so cancelling an
    /// older cast cannot stop a newer one.
    /// </summary>
    internal static void Cancel(CharacterBody actor,uint seq){
        var r=actor?actor.GetComponent<MegaronSkillRuntime>():null;if(!r||!r.Local||seq==0)return;var id=actor.GetComponent<NetworkIdentity>();if(!id)return;
        var request=new MegaronSkillRequest{Owner=id.netId.Value,Sequence=seq,Token=r.token,Scope=MegaronCastScope.Current,Cancel=true};
        try{ if(NetworkServer.active)r.Receive(request,true); else request.Send(NetworkDestination.Server); }
        catch(Exception e){MegaronPlugin.Log.LogWarning("Megaron cast cancel failed: "+e.Message);}
    }
    /// <summary>
    /// Server only. Finds the owner connection first through the identity's client authority owner,
    /// then through the master's network user.
    /// </summary>
    void BindOwner(){
        var current=MegaronCastScope.Current; var id=GetComponent<NetworkIdentity>();
        var owner=id?MegaronApi.Get(id,"clientAuthorityOwner") as NetworkConnection:null;
        if(owner==null&&body&&body.master){var pc=body.master.GetComponent<PlayerCharacterMasterController>();owner=(MegaronApi.Get(pc?MegaronApi.Get(pc,"networkUser"):null,"connectionToClient") as NetworkConnection);}
        // Any change of run, scope or owner connection, or a cleared token, starts a fresh
        // binding. The current cast stops, a new token is drawn and the sequence floor resets to
        // 0.
        if(token==0||!ReferenceEquals(run,Run.instance)||!scope.Matches(current)||!ReferenceEquals(connection,owner)){
            // The token is the first 8 bytes of a new Guid, with 0 remapped to 1 because 0 means
            // no token.
            StopCast();run=Run.instance;scope=current;connection=owner;token=BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(),0);if(token==0)token=1;lastServerSequence=0;nextGrant=0;
        }
        // The grant is re-sent at most every 0.5 seconds of unscaled time, so a client that missed
        // one picks up the token within half a second.
        if(connection!=null&&Time.unscaledTime>=nextGrant){nextGrant=Time.unscaledTime+0.5f;try{new MegaronSkillGrant{Owner=id.netId.Value,Token=token,Scope=scope}.Send(connection);}catch(Exception e){MegaronPlugin.Log.LogWarning("Megaron owner grant delayed: "+e.Message);}}
    }
    /// <summary>
    /// A new token or scope means the server reset its sequence floor to 0. The client restarts
    /// numbering at 1 and drops pending submissions and replies, which belong to the old binding.
    /// </summary>
    internal void Grant(MegaronSkillGrant grant){
        if(!Local||grant.Token==0)return; if(token!=grant.Token||!scope.Matches(grant.Scope)){sequence=0;Array.Clear(submitted,0,submitted.Length);deferred.Clear();}
        token=grant.Token;scope=grant.Scope;
    }
    /// <summary>
    /// Storm falls through to the special slot; MegaLaser uses whatever slot MegaronLaserInput
    /// reports.
    /// </summary>
    GenericSkill Slot(MegaronCastKind kind){
        if(kind==MegaronCastKind.MegaLaser)return MegaronLaserInput.FindSlot(body);
        var locator=GetComponent<SkillLocator>();
        return locator?(kind==MegaronCastKind.Teleport?locator.utility:kind==MegaronCastKind.Secondary?locator.secondary:kind==MegaronCastKind.Primary?locator.primary:locator.special):null;
    }
    /// <summary>
    /// local is true when the host submits its own request; then the Local check stands in for the
    /// token check.
    /// </summary>
    internal void Receive(MegaronSkillRequest request,bool local){
        if(!NetworkServer.active||!Run.instance||!body||!body.isPlayerControlled||!body.healthComponent||!body.healthComponent.alive)return;
        // Rebinding first means a request from before a stage change is checked against the new
        // scope and fails.
        BindOwner();
        if(!request.Scope.Matches(scope)||!(local?Local:connection!=null&&request.Token!=0&&request.Token==token))return;
        if(request.Cancel){if(casting&&activeSequence==request.Sequence)StopCast();return;}
        // Sequences must rise strictly, so duplicated or replayed requests are ignored. The floor
        // moves up before the checks below, so a rejected request still uses up its number.
        if(request.Sequence==0||request.Sequence<=lastServerSequence||request.Kind>MegaronCastKind.MegaLaser)return;
        lastServerSequence=request.Sequence;var skill=Slot(request.Kind);
        // Only slots holding Megaron skill definitions can be driven; non-finite aim or timing is
        // dropped without a reply.
        if(!skill||(!(skill.skillDef is MegaronCombatSkillDef)&&!(skill.skillDef is MegaronTeleportSkillDef))||!Finite(request.Aim)||!MegaronRules.Finite(request.Timing))return;
        // A cannon request while a Secondary, Storm or MegaLaser cast runs is rejected with a
        // reply that refunds the stock. A Primary cast can be replaced, because StopCast below
        // ends it.
        if(casting&&(request.Kind==MegaronCastKind.Primary||request.Kind==MegaronCastKind.Secondary)&&activeKind!=MegaronCastKind.Primary){Respond(request,false,MegaronPlacementCode.InvalidPoint,Vector3.zero,local);return;}
        if(request.Kind==MegaronCastKind.Teleport){
            // Without a finite destination the teleport is treated as an invalid point.
            var placement=request.HasDestination&&Finite(request.Destination)?MegaronTeleportPlacement.Evaluate(body,request.Destination):
                new MegaronPlacement{Code=MegaronPlacementCode.InvalidPoint};
            if(!placement.Fits){Respond(request,false,placement.Code,Vector3.zero,local);return;}
            StopCast();var from=body.transform.position;
            // The short Immune buff covers the body for 0.15 seconds around the move.
            body.AddTimedBuff(RoR2.RoR2Content.Buffs.Immune,0.15f);MegaronApi.Teleport(body,placement.Position);
            MegaronFxMessage.Broadcast(MegaronFxKind.Teleport,body,from,placement.Position,MegaronFxPlan.LightningLife,MegaronConfig.Width*0.5f,0,0,0);
            Respond(request,true,MegaronPlacementCode.Fits,placement.Position,local);return;
        }
        // Dropped with no reply: aim shorter than 0.1 units (squared length under 0.01), or timing
        // outside 0 to 12 for Storm, 0 to 10 for MegaLaser, or 0 to 1 for cannons. For cannons,
        // timing is the shell interval.
        if(request.Aim.sqrMagnitude<0.01f||request.Timing<0||request.Timing>(request.Kind==MegaronCastKind.Storm?12:request.Kind==MegaronCastKind.MegaLaser?10:1))return;
        // A laser charge under 0.25 seconds is rejected with a reply, so the client gets its stock
        // back.
        if(request.Kind==MegaronCastKind.MegaLaser&&request.Timing<0.25f){Respond(request,false,MegaronPlacementCode.InvalidPoint,Vector3.zero,local);return;}
        // Accepted non-teleport casts send no reply; the client's submitted entry stays set until
        // the next Begin of that kind.
        StopCast();casting=true;activeSequence=request.Sequence;activeKind=request.Kind;age=0;fired=0;timing=request.Timing;initialAim=request.Aim.normalized;
        if(activeKind==MegaronCastKind.Storm)MegaronFxMessage.Broadcast(MegaronFxKind.StormCharge,body,body.corePosition,Vector3.zero,timing,0,0,0,0);
        if(activeKind==MegaronCastKind.MegaLaser)MegaronFxMessage.Broadcast(MegaronFxKind.LaserCharge,body,body.corePosition,Vector3.zero,timing,0,0,0,0);
        // Advance(0) fires any round already due at age zero in the same call that accepts the
        // request.
        try{Advance(0);}
        catch(Exception e){StopCast();MegaronPlugin.Log.LogError("Megaron server cast failed: "+e);Respond(request,false,MegaronPlacementCode.InvalidPoint,Vector3.zero,local);}
    }
    /// <summary>
    /// Replies carry the server's own token and scope, which a remote client compares with its
    /// granted values.
    /// </summary>
    void Respond(MegaronSkillRequest request,bool accepted,MegaronPlacementCode reason,Vector3 position,bool local){
        var reply=new MegaronSkillReply{Owner=request.Owner,Sequence=request.Sequence,Token=token,Scope=scope,Kind=request.Kind,Accepted=accepted,Reason=reason,Position=position};
        if(local)Reply(reply);else if(connection!=null)reply.Send(connection);
    }
    /// <summary>
    /// Carries no owner or token; it goes straight into deferred, so Reply's token check never sees
    /// it.
    /// </summary>
    void QueueFailure(MegaronSkillRequest request){deferred.Enqueue(new MegaronSkillReply{Sequence=request.Sequence,Kind=request.Kind,Accepted=false,Reason=MegaronPlacementCode.InvalidPoint,Scope=request.Scope});}
    /// <summary>
    /// A reply whose sequence is not the newest one for its kind is stale and is ignored.
    /// </summary>
    internal void Reply(MegaronSkillReply reply){
        if(!Local||reply.Kind>MegaronCastKind.MegaLaser||submitted[(byte)reply.Kind]!=reply.Sequence||!reply.Scope.Matches(MegaronCastScope.Current))return;
        if(!NetworkServer.active&&reply.Token!=token)return;
        deferred.Enqueue(reply);
    }
    /// <summary>
    /// Each reply is checked again in ApplyReply, because a later Begin may have replaced the
    /// submission in the meantime.
    /// </summary>
    void LateUpdate(){while(deferred.Count>0)ApplyReply(deferred.Dequeue());}
    void ApplyReply(MegaronSkillReply reply){
        if(!Local||submitted[(byte)reply.Kind]!=reply.Sequence||!reply.Scope.Matches(MegaronCastScope.Current))return;
        // Clearing the entry makes a duplicate of this reply fail the sequence check.
        submitted[(byte)reply.Kind]=0;
        if(!reply.Accepted){
            var skill=Slot(reply.Kind);if(skill)skill.AddOneStock();
            if(reply.Kind==MegaronCastKind.Teleport){var map=GetComponent<MegaronTeleportMap>();if(map)map.Rejected(new MegaronPlacement{Code=reply.Reason}.Message);}
        } else if(reply.Kind==MegaronCastKind.Teleport){
            MegaronPassengerCarrier.Place(body,reply.Position,true);
            var driver=GetComponent<MegaronBodyDriver>();if(driver)driver.ResetGrounding();
        }
    }
    /// <summary>
    /// Casts advance only on the server; a dead body or a missing run ends the cast.
    /// </summary>
    void FixedUpdate(){
        if(!NetworkServer.active)return;
        if(!body||!body.healthComponent||!body.healthComponent.alive||!Run.instance){StopCast();return;}
        // Called every tick, which both detects rebinding needs and paces the grant re-sends.
        BindOwner();
        try{Advance(Time.fixedDeltaTime);}
        catch(Exception e){StopCast();MegaronPlugin.Log.LogError("Megaron server cast tick failed: "+e);}
    }
    /// <summary>
    /// For Storm and MegaLaser, timing is the charge time; for cannons it is the spacing between
    /// shells, passed to MegaronRules.RoundDue.
    /// </summary>
    internal void Advance(float dt){
        if(!NetworkServer.active||!casting)return;age+=dt;
        // The 0.00001 slack stops floating-point build-up in age from delaying the shot by one
        // tick; for example, timing 2 fires once age reaches 1.99999.
        if(activeKind==MegaronCastKind.Storm){if(age+0.00001f<timing)return;casting=false;MegaronStormVolley.Launch(body);return;}
        if(activeKind==MegaronCastKind.MegaLaser){if(age+0.00001f<timing)return;casting=false;MegaronMegaLaser.Fire(body,initialAim);return;}
        // Secondary fires 3 shells and Primary fires 1. The loop can fire more than one shell in a
        // tick if several are due.
        int total=activeKind==MegaronCastKind.Secondary?3:1;
        while(MegaronRules.RoundDue(age,fired,total,timing)){
            var aim=body.inputBank?body.inputBank.GetAimRay():new Ray(body.corePosition,initialAim);
            // The first shell keeps the aim from the request, and later shells follow the live aim
            // ray.
            if(fired==0)aim.direction=initialAim;
            FireRound(aim);fired++;
        }
        if(fired>=total)casting=false;
    }
    /// <summary>
    /// Aims from the muzzle at the point the aim ray hits the world, so the shell converges on the
    /// crosshair even though the muzzle is offset.
    /// </summary>
    void FireRound(Ray aim){
        var driver=GetComponent<MegaronBodyDriver>();
        // Start the real solid box at the visible muzzle so dense terrain between
        // the barrel and body cannot consume the shell before it clears the gun.
        var muzzle=driver&&driver.Rig&&driver.Rig.barrelFace?driver.Rig.barrelFace.position:
            body.aimOriginTransform?body.aimOriginTransform.position:body.corePosition;
        // World collision decides the true boundary; aim.origin is only for choosing a valid scan.
        Vector3 impact=aim.origin+aim.direction*1200f;
        // Without a world hit the target stays 1200 units down the aim ray.
        if(MegaronTeleportPlacement.RaycastExternal(body,aim,1200f,(int)RoR2.LayerIndex.world.mask,out var hit))
            impact=hit.point;
        // If the target is almost at the muzzle the direction collapses, so the aim direction is
        // used instead.
        var dir=(impact-muzzle).normalized;
        if(dir.sqrMagnitude<0.001f)dir=aim.direction;
        // Pushes the start ahead of the barrel face by half the shell length plus 0.05; a length
        // of 2 moves it 1.05 units.
        if(driver&&driver.Rig&&driver.Rig.barrelFace)
            muzzle+=dir*(MegaronShellProfile.Length*0.5f+0.05f);
        MegaronShell.Launch(body,muzzle,dir);
    }
    /// <summary>
    /// Stop effects go out only if a Storm or MegaLaser cast was running on the server; the state
    /// is reset either way.
    /// </summary>
    void StopCast(){
        if(casting&&body&&NetworkServer.active){
            if(activeKind==MegaronCastKind.Storm)MegaronFxMessage.Broadcast(MegaronFxKind.StormStop,body,body.corePosition,
                Vector3.zero,0,0,0,0,0);
            if(activeKind==MegaronCastKind.MegaLaser)MegaronFxMessage.Broadcast(MegaronFxKind.LaserStop,body,body.corePosition,
                Vector3.zero,0,0,0,0,0);
        }
        casting=false;activeSequence=0;
    }
    /// <summary>
    /// With the token at 0, the next BindOwner after re-enable makes a fresh binding.
    /// </summary>
    void OnDisable(){StopCast();token=0;deferred.Clear();}
}
/// <summary>
/// Cannon skill state: sends one cannon cast to the runtime and stays until the last shell should
/// have fired.
/// </summary>
public abstract class MegaronLiveCannonState : EntityStates.BaseSkillState {
    float spacing,duration;uint cast;
    protected abstract int RoundCount{get;}
    public override void OnEnter(){base.OnEnter();
        spacing=MegaronConfig.ShellInterval.Value;
        if(!MegaronRules.Finite(spacing)||spacing<0)spacing=0.5f;
        // Lasts 0.18 seconds after the last shell time; with spacing 0.5, triple gives 1.18 and
        // single gives 0.18.
        duration=spacing*(RoundCount-1)+0.18f;
        // The spacing goes to the server as the cast timing, where cannon timings above 1 are
        // dropped.
        if(base.isAuthority)cast=MegaronSkillRuntime.Begin(base.characterBody,RoundCount==1?MegaronCastKind.Primary:MegaronCastKind.Secondary,spacing,GetAimRay().direction);}
    /// <summary>
    /// Leaving at once when Begin returned 0 frees the body after a refused cast.
    /// </summary>
    public override void FixedUpdate(){base.FixedUpdate();if(!base.isAuthority)return;if(cast==0||fixedAge>=duration)outer.SetNextStateToMain();}
    /// <summary>
    /// Cancels only while shells are still due; for a single shell the limit is 0, so it never
    /// cancels.
    /// </summary>
    public override void OnExit(){if(base.isAuthority&&fixedAge<spacing*(RoundCount-1))MegaronSkillRuntime.Cancel(characterBody,cast);base.OnExit();}
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>RoundCount>1?EntityStates.InterruptPriority.PrioritySkill:EntityStates.InterruptPriority.Skill;
}
public sealed class MegaronLiveSingleCannonState : MegaronLiveCannonState { protected override int RoundCount=>1; }
public sealed class MegaronLiveTripleCannonState : MegaronLiveCannonState { protected override int RoundCount=>3; }
/// <summary>
/// The destination rides in the state's own serialization, so the state carries it whenever it is
/// sent over the network.
/// </summary>
public sealed class MegaronLiveTeleportState : EntityStates.BaseSkillState {
    internal bool HasDestination; internal Vector3 Destination;
    public override void OnEnter(){base.OnEnter();if(isAuthority)MegaronSkillRuntime.Begin(characterBody,MegaronCastKind.Teleport,0,GetAimRay().direction,HasDestination,Destination);}
    public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(HasDestination);writer.Write(Destination);}
    public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);HasDestination=reader.ReadBoolean();Destination=reader.ReadVector3();}
    /// <summary>
    /// Holds for 0.04 seconds and then returns to the main state.
    /// </summary>
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=0.04f)outer.SetNextStateToMain();}
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.PrioritySkill;
}
/// <summary>
/// Returns to the main state on entry without sending any cast.
/// </summary>
public sealed class MegaronLiveEmptyState : EntityStates.BaseSkillState {
    public override void OnEnter(){base.OnEnter();if(isAuthority)outer.SetNextStateToMain();}
}
/// <summary>
/// The configured charge is sent unchanged; the server rejects below 0.25 and drops above 10.
/// </summary>
public sealed class MegaronLiveLaserState : EntityStates.BaseSkillState {
    uint cast; float charge;
    public override void OnEnter(){base.OnEnter();charge=MegaronConfig.LaserCharge.Value;
        if(isAuthority)cast=MegaronSkillRuntime.Begin(characterBody,MegaronCastKind.MegaLaser,charge,GetAimRay().direction);}
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&(cast==0||fixedAge>=charge+0.15f))outer.SetNextStateToMain();}
    /// <summary>
    /// Leaving before the charge ends cancels the laser, so the server does not fire after the
    /// state is gone.
    /// </summary>
    public override void OnExit(){if(isAuthority&&fixedAge<charge)MegaronSkillRuntime.Cancel(characterBody,cast);base.OnExit();}
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.PrioritySkill;
}
/// <summary>
/// Storm charge state: sends the Storm cast and cancels it if the state ends before the volley.
/// </summary>
public sealed class MegaronLiveStormState : EntityStates.BaseSkillState {
    float charge; uint cast;
    /// <summary>
    /// A non-finite charge or one under 0.2 falls back to 2 seconds; the server still drops charges
    /// above 12.
    /// </summary>
    public override void OnEnter(){base.OnEnter();charge=MegaronConfig.StormCharge.Value;if(!MegaronRules.Finite(charge)||charge<0.2f)charge=2;
        if(isAuthority)cast=MegaronSkillRuntime.Begin(characterBody,MegaronCastKind.Storm,charge,GetAimRay().direction);}
    /// <summary>
    /// Stays 0.25 seconds past the charge, giving the server tick that launches the volley time to
    /// run.
    /// </summary>
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&(cast==0||fixedAge>=charge+0.25f))outer.SetNextStateToMain();}
    public override void OnExit(){if(isAuthority&&fixedAge<charge)MegaronSkillRuntime.Cancel(characterBody,cast);base.OnExit();}
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.PrioritySkill;
}
}
