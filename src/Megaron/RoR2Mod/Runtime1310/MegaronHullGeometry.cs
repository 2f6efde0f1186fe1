/*
 * Loads a fitted collision profile, checks it against a hash of the model file, and turns it into
 * convex trigger hurtboxes parented under the visual rig's parts. It also builds kinematic
 * walkable deck platforms from the visual's underlay meshes, using cached two-sided copies of
 * those meshes. Load must run before Hurtboxes, and Shutdown destroys every generated mesh and
 * clears the profile. The same namespace holds a release-latched input gate and the laser key
 * handler with its status box. It also holds the timed laser charge and beam effects, and a
 * seeded, pulsing lightning effect for teleports.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Reflection; using System.Security.Cryptography; using BepInEx; using BepInEx.Configuration; using EntityStates; using HG; using R2API.Networking.Interfaces; using RoR2; using RoR2.Achievements; using RoR2.ContentManagement; using RoR2.Projectile; using RoR2.Skills; using RoR2.UI; using UnityEngine; using UnityEngine.AddressableAssets; using UnityEngine.EventSystems; using UnityEngine.Networking; using UnityEngine.ResourceManagement.AsyncOperations; using UnityEngine.UI; using TMPro; namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// Load clears the profile first, so any failure leaves none loaded. The .bin file wins when it
/// exists; otherwise the JSON is used. Checks: 3–160 pieces, a case-insensitive hex match with the
/// SHA-256 of megaron_model.bin, and each part named tankbase, turretbase or gun. Each piece also
/// needs 4–126 vertices, 12–750 indices in whole triangles (12 indices make 4 faces), in-range
/// indices and finite coordinates. Every error, including a missing file, is rethrown with the
/// path, the version label or "unread", and the piece count.
/// </summary>
internal static class MegaronHullGeometry {static MegaronCollisionProfile profile;internal static void Load(string root){profile=null;string bin=Path.Combine(root,"megaron_collision_profile.bin"),json=Path.Combine(root,"megaron_collision_profile.json"),path=File.Exists(bin)?bin:json;MegaronCollisionProfile loaded=null;try{loaded=File.Exists(bin)?ReadBinary(bin):JsonUtility.FromJson<MegaronCollisionProfile>(File.ReadAllText(json));if(loaded==null||loaded.pieces==null||loaded.pieces.Length<3||loaded.pieces.Length>160)throw new InvalidDataException("Expected 3 to 160 fitted collision pieces.");using SHA256 sha=SHA256.Create();using FileStream f=File.OpenRead(Path.Combine(root,"megaron_model.bin"));string hash=BitConverter.ToString(sha.ComputeHash(f)).Replace("-","");if(!string.Equals(loaded.modelSha256,hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Collision data does not match megaron_model.bin.");foreach(MegaronCollisionPiece piece in loaded.pieces){if(piece==null||(piece.part!="tankbase"&&piece.part!="turretbase"&&piece.part!="gun")||piece.vertices==null||piece.vertices.Length<4||piece.vertices.Length>126||piece.triangles==null||piece.triangles.Length<12||piece.triangles.Length>750||piece.triangles.Length%3!=0)throw new InvalidDataException("Invalid Megaron convex damage piece.");foreach(int index in piece.triangles)if(index<0||index>=piece.vertices.Length)throw new InvalidDataException("Invalid damage vertex index.");foreach(Vector3 v in piece.vertices)if(float.IsNaN(v.x)||float.IsNaN(v.y)||float.IsNaN(v.z)||float.IsInfinity(v.x)||float.IsInfinity(v.y)||float.IsInfinity(v.z))throw new InvalidDataException("Non-finite damage vertex.");}profile=loaded;}catch(Exception ex){throw new InvalidDataException("Megaron collision load failed at "+path+" (label="+(loaded?.version??"unread")+", pieces="+((loaded?.pieces?.Length)??0).ToString()+"): "+ex.Message,ex);}}
/// <summary>
/// The binary layout is a uint32 tag, int32 schema 1, 32 hash bytes, int32 piece count, then per
/// piece a role byte indexing the names array, int32 vertex and index counts, xyz floats and int32
/// indices. Counts are checked before arrays are allocated, index ranges are left to Load, and
/// bytes after the last piece are rejected. Hash bytes become dashless uppercase hex to match the
/// JSON form.
/// </summary>
static MegaronCollisionProfile ReadBinary(string path){using var r=new BinaryReader(File.OpenRead(path));if(r.ReadUInt32()!=0x5043474Du||r.ReadInt32()!=1)throw new InvalidDataException("Invalid collision binary schema.");byte[] hash=r.ReadBytes(32);if(hash.Length!=32)throw new EndOfStreamException("Missing collision model hash.");int count=r.ReadInt32();if(count<3||count>160)throw new InvalidDataException("Invalid collision piece count.");var loaded=new MegaronCollisionProfile{version="binary schema 1",modelSha256=BitConverter.ToString(hash).Replace("-",""),pieces=new MegaronCollisionPiece[count]};string[] names={"tankbase","turretbase","gun"};for(int p=0;p<count;p++){int role=r.ReadByte(),vertCount=r.ReadInt32(),triCount=r.ReadInt32();if(role>=names.Length||vertCount<4||vertCount>126||triCount<12||triCount>750||triCount%3!=0)throw new InvalidDataException("Invalid binary collision piece dimensions.");MegaronCollisionPiece piece=new MegaronCollisionPiece{part=names[role],vertices=new Vector3[vertCount],triangles=new int[triCount]};for(int v=0;v<vertCount;v++)piece.vertices[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());for(int t=0;t<triCount;t++)piece.triangles[t]=r.ReadInt32();loaded.pieces[p]=piece;}if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unexpected collision binary trailing data.");return loaded;}
/// <summary>
/// Collects only filters named "SolidUnderlay" that have a shared mesh, including ones on inactive
/// children.
/// </summary>
internal static MeshFilter[] Surfaces(Transform model){var result=new List<MeshFilter>();foreach(MeshFilter mesh in model.GetComponentsInChildren<MeshFilter>(true))if(mesh.name=="SolidUnderlay"&&mesh.sharedMesh)result.Add(mesh);return result.ToArray();}
/// <summary>
/// Maps each source mesh to its two-sided copy from Shape, so repeated Deck calls reuse one copy.
/// </summary>
static readonly Dictionary<Mesh,Mesh> meshes=new Dictionary<Mesh,Mesh>();
/// <summary>
/// Keeps every hurtbox mesh so Shutdown can destroy them.
/// </summary>
static readonly List<Mesh> damageMeshes=new List<Mesh>();
/// <summary>
/// A cached copy that Unity has destroyed tests false, so it is rebuilt and overwrites the entry.
/// </summary>
internal static Mesh Shape(Mesh original){
 Mesh result;
 if(meshes.TryGetValue(original,out result)&&result)return result;
 Vector3[] vertices=original.vertices;
 Vector3 center=original.bounds.center;
 // Recentering on the bounds center pairs with Deck placing the collider object at that same
 // center. For example, a vertex at (2,1,0) with center (0,1,0) becomes (2,0,0).
 for(int i=0;i<vertices.Length;i++)vertices[i]-=center;
 int[] source=original.triangles;
 int[] triangles=new int[source.Length*2];
 // Each triangle is written twice, the second time with reversed winding, so both faces collide.
 // For the triangle at i=3 with indices a,b,c, slots 6–11 get a,b,c,c,b,a.
 for(int i=0;i<source.Length;i+=3){int o=i*2;triangles[o]=source[i];triangles[o+1]=source[i+1];triangles[o+2]=source[i+2];triangles[o+3]=source[i+2];triangles[o+4]=source[i+1];triangles[o+5]=source[i];}
 Mesh mesh=new Mesh();
 mesh.name=original.name+" precise two-sided collision";
 mesh.vertices=vertices;
 mesh.triangles=triangles;
 result=mesh;
 result.RecalculateBounds();
 meshes[original]=result;
 return result;
}
/// <summary>
/// Each profile piece becomes one convex trigger on the entityPrecise layer under its rig part. A
/// part that cannot be found throws. indexInGroup equals the box's list position; with at most 160
/// pieces, the short cast holds.
/// </summary>
internal static HurtBox[] Hurtboxes(GameObject tank,Transform visual,HurtBoxGroup group){
 if(profile==null)throw new InvalidOperationException("Megaron collision profile was not loaded.");
 var boxes=new List<HurtBox>();HurtBox main=null;
 foreach(MegaronCollisionPiece piece in profile.pieces){
  Transform parent=MegaronVisualRig.Find(visual,piece.part);
  if(!parent)throw new InvalidDataException("Damage part missing: "+piece.part);
  // The vertex average is the piece's local origin. For (0,0,0),(2,0,0),(0,2,0),(0,0,2) it is
  // (.5,.5,.5).
  Vector3 center=Vector3.zero;foreach(Vector3 v in piece.vertices)center+=v;center*=1f/piece.vertices.Length;
  Vector3[] local=new Vector3[piece.vertices.Length];for(int i=0;i<local.Length;i++)local[i]=piece.vertices[i]-center;
  Mesh mesh=new Mesh();mesh.name="Megaron fitted "+piece.part+" "+boxes.Count;mesh.vertices=local;mesh.triangles=piece.triangles;mesh.RecalculateBounds();damageMeshes.Add(mesh);
  // Shifting the vertices by the average and placing the object at that average leaves the shape
  // where the profile put it.
  var go=new GameObject("Megaron precise "+piece.part+" "+boxes.Count){layer=LayerIndex.entityPrecise.intVal};go.transform.SetParent(parent,false);go.transform.localPosition=center;
  var collider=go.AddComponent<MeshCollider>();collider.sharedMesh=mesh;collider.convex=true;collider.isTrigger=true;
  go.AddComponent<EntityLocator>().entity=tank;var box=go.AddComponent<HurtBox>();box.healthComponent=tank.GetComponent<HealthComponent>();box.hurtBoxGroup=group;box.indexInGroup=(short)boxes.Count;boxes.Add(box);if(!main&&piece.part=="turretbase")main=box;
 }
 // The main box is the first turretbase piece, or else the first piece. It is the only bullseye,
 // so bullseyeCount is 1 whenever a box exists.
 if(!main&&boxes.Count>0)main=boxes[0];if(main)main.isBullseye=true;group.hurtBoxes=boxes.ToArray();group.mainHurtBox=main;group.bullseyeCount=main?1:0;return group.hurtBoxes;
}
/// <summary>
/// Underlay meshes are grouped by the transform two levels above them, which each filter must have.
/// Each group gets one unparented root with a kinematic, interpolated rigidbody that copies that
/// transform's world pose and lossy scale. Previous starts as the group transform's current matrix.
/// </summary>
internal static List<MegaronDeckSurface> Deck(Transform visual,MegaronPassengerCarrier carrier,Collider[] own){
 var result=new List<MegaronDeckSurface>();var perVisual=new Dictionary<Transform,MegaronDeckSurface>();
 foreach(MeshFilter mesh in Surfaces(visual)){
  Transform shared=mesh.transform.parent.parent;MegaronDeckSurface platform;
  if(!perVisual.TryGetValue(shared,out platform)){
   var root=new GameObject("Megaron walkable "+shared.name);root.layer=LayerIndex.collideWithCharacterHullOnly.intVal;
   root.transform.SetPositionAndRotation(shared.position,shared.rotation);root.transform.localScale=shared.lossyScale;
   platform=root.AddComponent<MegaronDeckSurface>();platform.Carrier=carrier;platform.Source=shared;
   platform.Platform=root.AddComponent<Rigidbody>();platform.Platform.isKinematic=true;platform.Platform.useGravity=false;
   platform.Platform.interpolation=RigidbodyInterpolation.Interpolate;platform.Previous=shared.localToWorldMatrix;
   result.Add(platform);perVisual.Add(shared,platform);
  }
  var child=new GameObject("Walkable "+mesh.sharedMesh.name){layer=LayerIndex.collideWithCharacterHullOnly.intVal};child.transform.SetParent(platform.transform,false);
  // The child sits at the world position of the mesh bounds center, matching the recentered copy
  // from Shape, and takes the mesh's rotation.
  child.transform.position=mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center);child.transform.rotation=mesh.transform.rotation;
  child.AddComponent<EntityLocator>().entity=carrier.gameObject;var collider=child.AddComponent<MeshCollider>();
  // Walkable deck must not also act as a shootable target. Keep a separate
  // non-convex surface and ignore only the Megaron's own damage volumes.
  collider.sharedMesh=Shape(mesh.sharedMesh);collider.convex=false;
  // Colliders in own that Unity reports destroyed are skipped.
  foreach(Collider o in own)if(o)Physics.IgnoreCollision(collider,o,true);
 }
 return result;
}
/// <summary>
/// After this call, Hurtboxes throws until Load succeeds again.
/// </summary>
internal static void Shutdown(){foreach(Mesh mesh in meshes.Values)if(mesh)UnityEngine.Object.Destroy(mesh);meshes.Clear();foreach(Mesh mesh in damageMeshes)if(mesh)UnityEngine.Object.Destroy(mesh);damageMeshes.Clear();profile=null;}
}
/// <summary>
/// Input stays blocked while selecting, on the frame of Close, and until buttons are seen released
/// on a later frame. For example, after Close(10), ObserveButtons(10,false) keeps the latch and
/// (11,true) keeps it. (12,false) clears it, so Blocked(12) is false.
/// </summary>
internal sealed class MegaronInputGate {
 bool selecting,releaseLatch;int closedFrame=-1;
 internal bool Blocked(int frame){return selecting||releaseLatch||frame==closedFrame;}
 internal void Open(){selecting=true;}
 internal void Close(int frame){selecting=false;releaseLatch=true;closedFrame=frame;}
 internal void ObserveButtons(int frame,bool held){if(releaseLatch&&!held&&frame!=closedFrame)releaseLatch=false;}
}
public sealed class MegaronLaserInput : MonoBehaviour {
 private CharacterBody body; private GenericSkill slot;
 /// <summary>
 /// Returns the first GenericSkill named MegaronMegaLaser, or null.
 /// </summary>
 internal static GenericSkill FindSlot(CharacterBody actor) {
  if(!actor) return null;
  foreach(GenericSkill candidate in actor.GetComponents<GenericSkill>())
   if(candidate && candidate.skillName=="MegaronMegaLaser") return candidate;
  return null;
 }
 private void Awake() {body=GetComponent<CharacterBody>();}
 /// <summary>
 /// Input is refused when no run exists, the skill runtime is not ready, the body is dead, time is
 /// paused, the cursor shows, or a text field has focus.
 /// </summary>
 private bool Local{get{if(!Run.instance||!MegaronSkillRuntime.Ready(body)||!body.healthComponent||!body.healthComponent.alive||Time.timeScale<=0f||Cursor.visible)return false;EventSystem es=EventSystem.current;GameObject selected=es?es.currentSelectedGameObject:null;return !selected||(!selected.GetComponent<InputField>()&&!selected.GetComponent<TMP_InputField>());}}
 /// <summary>
 /// The slot lookup is retried every frame until one is found. The key fires only when the teleport
 /// map is absent or not blocking combat.
 /// </summary>
 private void Update(){if(!Local)return;if(!slot)slot=FindSlot(body);MegaronTeleportMap map=body.GetComponent<MegaronTeleportMap>();if(slot&&(!map||!map.BlockCombat)&&MegaronConfig.LaserKey.Value.IsDown())slot.ExecuteIfReady();}
 /// <summary>
 /// Draws a 350-pixel box centered horizontally, 88 pixels above the bottom, showing READY whenever
 /// stock is above zero.
 /// </summary>
 private void OnGUI(){if(!Local||!slot)return;MegaronTeleportMap map=body.GetComponent<MegaronTeleportMap>();if(map&&map.BlockCombat)return;GUI.Box(new Rect(Screen.width*.5f-175f,Screen.height-88,350f,26f),MegaronConfig.LaserKey.Value+"  •  MEGA LASER  •  "+(slot.stock>0?"READY":"CHARGING / RECHARGING"));}
}
/// <summary>
/// Charge mode shows two growing, spinning spheres that follow the barrel. Fire mode draws two beam
/// lines that narrow linearly to zero. Either mode lasts at least 0.1 seconds.
/// </summary>
public sealed class MegaronLaserVisual : MonoBehaviour {
 private GameObject actor;private MeshRenderer core,halo;private LineRenderer white,red;private float life,age;private bool beam;
 internal void Charge(GameObject owner,float seconds){actor=owner;life=Mathf.Max(.1f,seconds);core=MegaronFx.Shape(transform,Color.white);halo=MegaronFx.Shape(transform,new Color(1f,.035f,.01f,.5f));}
 internal void Fire(Vector3 from,Vector3 to,float seconds){beam=true;life=Mathf.Max(.1f,seconds);red=MegaronFx.Line(transform,4f,new Color(1f,.015f,.005f,.85f),new Color(1f,.1f,.02f,.4f));white=MegaronFx.Line(transform,1.4f,new Color(2,2,2,1),new Color(2,2,2,1));foreach(LineRenderer l in new[]{red,white}){l.positionCount=2;l.SetPosition(0,from);l.SetPosition(1,to);l.endWidth=l.startWidth;}}
 private void Update(){
  // Charge mode also ends as soon as its owner is gone.
  age+=Time.deltaTime;if(age>=life||(!beam&&!actor)){Destroy(gameObject);return;}
  float t=Mathf.Clamp01(age/life);
  if(beam){float f=1f-t;white.startWidth=white.endWidth=1.4f*f;red.startWidth=red.endWidth=4f*f;return;}
  // The charge follows the barrel face when a rig has one, else the body's core, else the owner's
  // root.
  MegaronBodyDriver driver=actor.GetComponent<MegaronBodyDriver>();CharacterBody body=actor.GetComponent<CharacterBody>();transform.position=driver&&driver.Rig&&driver.Rig.barrelFace?driver.Rig.barrelFace.position:(body?body.corePosition:actor.transform.position);
  // At t=0.5 the radius is lerp(.15,2.6,.5)=1.375, wobbling ±8% at 16 rad/s. The halo is 1.8 times
  // larger.
  float r=Mathf.Lerp(.15f,2.6f,t)*(1f+Mathf.Sin(age*16f)*.08f);core.transform.localScale=Vector3.one*r;halo.transform.localScale=Vector3.one*r*1.8f;core.transform.localRotation=Quaternion.Euler(age*110f,age*75f,age*95f);halo.transform.localRotation=Quaternion.Euler(-age*70f,age*90f,0f);
 }
}
public sealed class MegaronLightningTeleportFx : MonoBehaviour {
 private LineRenderer[] cores,halos,thin,arcs;private MeshRenderer flare,glow;private Light lightSource;private uint seed;private Vector3 ground;private int lastPulse=-1;private float age,radius,height;
 /// <summary>
 /// The ground sits just above the body's bottom: the center minus half the configured height, plus
 /// .15. Bolt 0 is the main bolt, and the others use a seeded fraction of its width plus a
 /// tip-tapering width curve. Five thin filaments are drawn, while the five ground arcs stay hidden
 /// until the flash ends. The first pulse is drawn at once.
 /// </summary>
 internal void Begin(Vector3 bodyCenter,float halfWidth,uint eventSeed){MegaronFxSprites.Ensure();seed=eventSeed;radius=halfWidth;ground=bodyCenter-Vector3.up*(MegaronConfig.Height*.5f-.15f);transform.position=ground+Vector3.up*2f;height=MegaronConfig.Height*MegaronFxPlan.Data.teleportBoltHeightMultiplier;MegaronFxData data=MegaronFxPlan.Data;int branches=data.teleportBranchCount+1;cores=new LineRenderer[branches];halos=new LineRenderer[branches];for(int i=0;i<branches;i++){float width=data.teleportMainBoltWidth*(i==0?1f:.4f+.2f*MegaronFxPlan.Hash(seed,i));cores[i]=MegaronFx.Line(transform,width,Color.white,Color.white);cores[i].positionCount=9;cores[i].endWidth=width;halos[i]=MegaronFx.Line(transform,width*1.75f,new Color(.69f,.43f,1f,.52f),new Color(.69f,.43f,1f,.3f));halos[i].sharedMaterial=MegaronFxSprites.Halo;halos[i].positionCount=9;halos[i].endWidth=width*1.75f;if(i>0){AnimationCurve tip=new AnimationCurve(new Keyframe(0f,.03f),new Keyframe(.18f,.55f),new Keyframe(1f,1.25f));cores[i].widthCurve=tip;cores[i].widthMultiplier=width;halos[i].widthCurve=tip;halos[i].widthMultiplier=width*1.75f;}}thin=new LineRenderer[5];arcs=new LineRenderer[5];for(int i=0;i<thin.Length;i++){thin[i]=MegaronFx.Line(transform,.11f,Color.white,new Color(.85f,.7f,1f,.75f));thin[i].positionCount=13;arcs[i]=MegaronFx.Line(transform,.13f,Color.white,new Color(.9f,.8f,1f,1f));arcs[i].positionCount=13;arcs[i].enabled=false;}flare=MegaronFxSprites.Sprite(transform,"White ground strike",MegaronFxSprites.Flare,Color.white);flare.transform.position=ground+Vector3.up*.05f;flare.transform.rotation=Quaternion.Euler(90f,0f,0f);flare.transform.localScale=Vector3.one*(radius*2f*data.teleportFlareScale);glow=MegaronFxSprites.Sprite(transform,"Violet ground bloom",MegaronFxSprites.Halo,new Color(.74f,.58f,1f,.8f));glow.transform.position=ground+Vector3.up*.04f;glow.transform.rotation=Quaternion.Euler(90f,0f,0f);glow.transform.localScale=Vector3.one*(radius*4f);lightSource=gameObject.AddComponent<Light>();lightSource.type=LightType.Point;lightSource.shadows=LightShadows.None;lightSource.color=new Color(.91f,.86f,1f);lightSource.range=Mathf.Max(80f,radius*6f);lightSource.intensity=14f;Pulse(0);}
 /// <summary>
 /// Whenever pulse%9 equals 5 (pulses 5, 14, …), only bolts 0 and 1 show. The main bolt keeps one
 /// angle across pulses and a spread of 2. Flash brightness cycles through the configured pulse
 /// array by modulo.
 /// </summary>
 private void Pulse(int pulse){MegaronFxData data=MegaronFxPlan.Data;float flash=data.teleportIntensityPulses[pulse%data.teleportIntensityPulses.Length];for(int b=0;b<cores.Length;b++){cores[b].enabled=halos[b].enabled=pulse%9!=5||b<2;float angle=MegaronFxPlan.Hash(seed,b*19+1+(b==0?0:pulse*307))*Mathf.PI*2f;float spread=b==0?2f:height*(data.teleportBranchSpreadMin+(data.teleportBranchSpreadMax-data.teleportBranchSpreadMin)*MegaronFxPlan.Hash(seed,b*19+2+pulse*31));Vector3 tip=ground+new Vector3(Mathf.Cos(angle)*spread,height*(b==0?1f:.65f+.35f*MegaronFxPlan.Hash(seed,b+3+pulse*13)),Mathf.Sin(angle)*spread);for(int i=0;i<9;i++){float t=i/8f;Vector3 point=Vector3.Lerp(ground,tip,t);if(i>0&&i<8){float amp=b==0?.5f:1f;point+=new Vector3((MegaronFxPlan.Hash(seed,pulse*137+b*21+i)-.5f)*amp,0f,(MegaronFxPlan.Hash(seed,pulse*233+b*23+i)-.5f)*amp);}cores[b].SetPosition(i,point);halos[b].SetPosition(i,point);}MegaronFx.Tint(cores[b],new Color(flash*1.5f,flash*1.5f,flash*1.5f,1f));MegaronFx.Tint(halos[b],new Color(.9f,.73f,1f,Mathf.Clamp01(flash*.55f)));}for(int f=0;f<thin.Length;f++){float angle=MegaronFxPlan.Hash(seed,f+61)*Mathf.PI*2f;Vector3 tip=ground+new Vector3(Mathf.Cos(angle)*height*.34f,height*(.35f+.45f*MegaronFxPlan.Hash(seed,f+70)),Mathf.Sin(angle)*height*.34f);for(int i=0;i<13;i++){float t=i/12f;Vector3 point=Vector3.Lerp(ground,tip,t);if(i>0&&i<12)point+=new Vector3((MegaronFxPlan.Hash(seed,pulse*211+f*37+i)-.5f)*3f,0f,(MegaronFxPlan.Hash(seed,pulse*163+f*29+i)-.5f)*3f);thin[f].SetPosition(i,point);}}lightSource.intensity=14f*flash;MegaronFx.Tint(flare,Color.white);}
 /// <summary>
 /// Bolts are rebuilt only when floor(age × rate) changes. With rate 20 and age .17, the pulse is
 /// 3. After the flash, the five arcs each span 2 radians at .65 radius, rise .36 radius at their
 /// middle, and fade linearly over the arc duration.
 /// </summary>
 private void Update(){age+=Time.deltaTime;MegaronFxData data=MegaronFxPlan.Data;if(age>=MegaronFxPlan.LightningLife){Destroy(gameObject);return;}int pulse=Mathf.FloorToInt(age*data.teleportPulseRate);bool flash=age<data.teleportFlashDuration;if(!flash){foreach(LineRenderer line in cores)line.enabled=false;foreach(LineRenderer line in halos)line.enabled=false;foreach(LineRenderer line in thin)line.enabled=false;}flare.enabled=glow.enabled=lightSource.enabled=flash;if(flash){if(pulse!=lastPulse){lastPulse=pulse;Pulse(pulse);}return;}float fade=1f-(age-data.teleportFlashDuration)/data.teleportArcDuration;for(int i=0;i<arcs.Length;i++){arcs[i].enabled=true;float angle=MegaronFxPlan.Hash(seed,i+80)*Mathf.PI*2f;Vector3 start=ground+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*radius*.65f;Vector3 end=ground+new Vector3(Mathf.Cos(angle+2f),0f,Mathf.Sin(angle+2f))*radius*.65f;for(int p=0;p<13;p++){float t=p/12f;Vector3 peak=start+(end-start)*t+Vector3.up*(Mathf.Sin(t*Mathf.PI)*radius*.36f);if(p>0&&p<12)peak+=new Vector3((MegaronFxPlan.Hash(seed,pulse*101+i*17+p)-.5f)*.65f,0f,(MegaronFxPlan.Hash(seed,pulse*131+i*19+p)-.5f)*.65f);arcs[i].SetPosition(p,peak);}MegaronFx.Tint(arcs[i],new Color(1,1,1,fade));}}
}
} // Runtime namespace
