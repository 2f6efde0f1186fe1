/*
 * Registers itself as a content pack provider and, while static content loads, builds a new
 * survivor by cloning the Commando body prefab. It hides the donor meshes and hurtboxes, attaches
 * its own model, hurtbox group, child locator, skin, motor dimensions and runtime components, then
 * defines skills, a lobby display, a SurvivorDef, buffs, entity states and language tokens.
 * Everything built goes into the private ContentPack field, and GenerateContentPackAsync later
 * copies that field to the game, so Build must run first. Def and Slot add to the pack as a side
 * effect. The static skill fields expose the finished SkillDefs to other code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using HG;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;
using R2API;
namespace Megaron.RoR2Mod.Runtime1310{
/// <summary>
/// Filled by Build in slot order primary, secondary, utility, special; null until Build has run.
/// </summary>
internal sealed class MegaronContent:IContentPackProvider{internal static SkillDef[] RuntimeSkills;
internal static SkillDef RuntimeLaserSkill;
/// <summary>
/// The pack starts empty, is filled only inside Build, and is copied out by
/// GenerateContentPackAsync.
/// </summary>
public string identifier=>"com.cysalia.tankuniversal.megaron";readonly ContentPack pack=new ContentPack();
/// <summary>
/// Must be called before the game collects content pack providers, otherwise none of this content
/// is loaded; the callback hands this same instance to the collector.
/// </summary>
internal void Register(){ContentManager.collectContentPackProviders+=add=>add(this);}
/// <summary>
/// Build runs synchronously in the first step. A failure is logged and rethrown, so loading stops
/// instead of going on with a partly filled pack.
/// </summary>
public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args){try{Build();}
catch(Exception e){MegaronPlugin.Log.LogError("Megaron 1.3.12 survivor registration failed: "+e);throw;}
MegaronPlugin.Log.LogInfo("Megaron 1.3.12 survivor content built: body, lobby display and four skills added to the content pack.");
args.ReportProgress(1f);yield break;}
/// <summary>
/// Copies whatever Build put into the pack; if Build never ran, the output receives an empty pack.
/// </summary>
public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args){ContentPack.Copy(pack,args.output);args.ReportProgress(1f);yield break;}
public IEnumerator FinalizeAsync(FinalizeAsyncArgs args){args.ReportProgress(1f);yield break;}
/// <summary>
/// The pack's identifier is written through MegaronApi.Set with the member name given as a string.
/// </summary>
void Build(){MegaronApi.Set(pack,"identifier",identifier);
var commando=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
// Without the donor prefab there is nothing to clone, so the build stops here.
if(!commando)throw new InvalidOperationException("CommandoBody motor foundation is unavailable.");
// Passes the donor's first renderer material that is not null into MegaronAssets.Build; First
// throws if no renderer info has a material.
MegaronAssets.Build(commando.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().baseRendererInfos.First(x=>x.defaultMaterial).defaultMaterial);
// Icon and effect setup is skipped when there is no graphics device, as in a headless run. An
// effect preload failure is only logged and does not stop the build.
if(SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null){
MegaronOptions.SetIcon();
try{MegaronFx.Prepare();}
catch(Exception e){MegaronPlugin.Log.LogError("Megaron FX preload failed: "+e);}
}
// Works on a clone, so the original Commando prefab keeps its own settings.
var body=PrefabAPI.InstantiateClone(commando,"MegaronBody");
var b=body.GetComponent<CharacterBody>();
b.baseNameToken="MEGARON_NAME";b.subtitleNameToken="MEGARON_SUBTITLE";
b.bodyColor=new Color(.85f,.04f,.09f);
b.portraitIcon=MegaronAssets.Portrait;
// Per-level growth is a fixed fraction of the configured base: with Health 7500, each level adds
// 2250 maximum health; with Damage 750, each level adds 150 damage.
b.baseMaxHealth=MegaronConfig.Health.Value;b.levelMaxHealth=b.baseMaxHealth*.3f;
b.baseArmor=MegaronConfig.Armor.Value;b.baseDamage=MegaronConfig.Damage.Value;b.levelDamage=b.baseDamage*.2f;
// Survivor-equivalent standing defaults; items still scale these normally.
b.baseMoveSpeed=MegaronConfig.MoveSpeed.Value;b.levelMoveSpeed=0f;
b.baseAttackSpeed=1f;b.levelAttackSpeed=0f;
b.baseCrit=0f;b.levelCrit=0f;
b.baseRegen=1f;b.levelRegen=.2f;
// Zero jump power and zero jump count together turn jumping off.
b.baseJumpPower=0f;b.baseJumpCount=0;
// Megaron ignores fall damage and resists knockback where the game supports it.
b.bodyFlags|=CharacterBody.BodyFlags.IgnoreFallDamage|CharacterBody.BodyFlags.Mechanical;
// The flag is looked up by name, so it is added only when the running game's enum has that member;
// otherwise this step is skipped.
if(Enum.TryParse<CharacterBody.BodyFlags>("IgnoreKnockback",out var ignoreKnockback))b.bodyFlags|=ignoreKnockback;
// Teleport must be available from the first frame, not after Megaron lands from
// his starting/run-transition pod.
b.preferredPodPrefab=null;
// The model is reparented under the base pivot with automatic model updates and floor normalising
// turned off, so the model follows the pivot offset set below.
var locator=body.GetComponent<ModelLocator>();
var model=locator.modelTransform;
var pivot=locator.modelBaseTransform;
MegaronApi.Set(locator,"dontDetatchFromParent",true);
MegaronApi.Set(locator,"autoUpdateModelTransform",false);
MegaronApi.Set(locator,"normalizeToFloor",false);
model.SetParent(pivot,false);
// Lower the visual pivot by half capsule height.  The tank then sits on the
// ground while the motor stays at the capsule centre.
pivot.localPosition=Vector3.down*(MegaronConfig.Height*.5f);model.localPosition=Vector3.zero;model.localRotation=Quaternion.identity;model.localScale=Vector3.one;
// Hide the donor meshes; Megaron's own model is attached below.
foreach(var rendered in model.GetComponentsInChildren<Renderer>(true)){rendered.enabled=false;rendered.forceRenderingOff=true;}
// Do not use donor hurtboxes: remove them and their group before fitting Megaron's own.
MegaronDonorHitboxes.Remove(model);
// Any HurtBoxGroup still on the model after MegaronDonorHitboxes.Remove is caught here.
var observedDonorGroup=model.GetComponent<HurtBoxGroup>();
// Destroyed immediately so the HurtBoxGroup added below is the only one on the model.
if(observedDonorGroup)UnityEngine.Object.DestroyImmediate(observedDonorGroup);
// Components are matched by a case-insensitive type-name test for "Footstep" and are disabled
// rather than removed.
foreach(var component in model.GetComponentsInChildren<MonoBehaviour>(true))if(component&&component.GetType().Name.IndexOf("Footstep",StringComparison.OrdinalIgnoreCase)>=0)component.enabled=false;
// worldPositionStays is false, so the new model takes its place in the donor model's local frame.
var visual=UnityEngine.Object.Instantiate(MegaronAssets.Model,model,false);
visual.name="MegaronModel";visual.SetActive(true);
visual.AddComponent<MegaronVisualRig>();
var character=model.GetComponent<CharacterModel>();
character.body=b;
// A new rule set with no groups means no item displays appear on this body.
character.itemDisplayRuleSet=ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
character.itemDisplayRuleSet.keyAssetRuleGroups=Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
// Only renderers that pass MegaronSurfaceAppearance.NativeSurface become renderer infos; this
// replaces the hidden donor list.
character.baseRendererInfos=visual.GetComponentsInChildren<Renderer>(true).Where(MegaronSurfaceAppearance.NativeSurface).Select(MegaronSurfaceAppearance.RendererInfo).ToArray();
var aimCore=MegaronVisualRig.Find(visual.transform,"BodyCenter");
// BodyCenter becomes the body's core override and, through TrySet, the character model's core
// transform as well.
MegaronApi.Set(b,"overrideCoreTransform",aimCore);
// Vanilla aim origin supports ordinary turret/weapon aim.
b.aimOriginTransform=MegaronVisualRig.Find(visual.transform,"AimOrigin");
MegaronApi.TrySet(character,"coreTransform",aimCore);
var hurtBoxGroup=model.gameObject.AddComponent<HurtBoxGroup>();
// Fewer than three fitted hurtboxes aborts the build; the exception reaches
// LoadStaticContentAsync, which logs and rethrows it.
if(MegaronHullGeometry.Hurtboxes(body,visual.transform,hurtBoxGroup).Length<3)throw new InvalidOperationException("Expected fitted hull/turret damage surfaces.");
var hurtboxTransform=hurtBoxGroup.mainHurtBox.transform;
var childLocator=model.GetComponent<ChildLocator>();
if(!childLocator)childLocator=model.gameObject.AddComponent<ChildLocator>();
// This replaces the donor's whole pair list. Core and Chest both point to BodyCenter, and Muzzle
// is looked up under the lowercase name "muzzle".
MegaronApi.Set(childLocator,"transformPairs",new[]{Pair("MainHurtbox",hurtboxTransform),Pair("Core",aimCore),Pair("Chest",aimCore),Pair("Head",MegaronVisualRig.Find(visual.transform,"Head")),Pair("Muzzle",MegaronVisualRig.Find(visual.transform,"muzzle")),Pair("Base",visual.transform)});
DefaultSkin(model.gameObject,character,"MegaronDefaultSkin");
// The motor is found by type name and its capsule is centred on the body (Y offset 0), which
// matches the pivot lowered by half the height.
foreach(var comp in body.GetComponents<Component>())if(comp&&comp.GetType().Name=="KinematicCharacterMotor"){MegaronApi.Set(comp,"CapsuleRadius",MegaronConfig.MotorRadius);MegaronApi.Set(comp,"CapsuleHeight",MegaronConfig.Height);MegaronApi.Set(comp,"CapsuleYOffset",0f);}
var motorCapsule=body.GetComponent<CapsuleCollider>();
if(motorCapsule){motorCapsule.center=Vector3.zero;motorCapsule.height=MegaronConfig.Height;motorCapsule.radius=MegaronConfig.MotorRadius;}
var interactor=body.GetComponent<Interactor>();
if(interactor)interactor.maxInteractionDistance=MegaronConfig.InteractionReach;
// A trigger box, so it does not physically collide. With Height 10, the centre's vertical offset
// is -(5-1) = -4 plus FootprintOffset, so the 2.2-high box spans from 0.1 below the capsule bottom
// to 2.1 above it.
var footprint=body.AddComponent<BoxCollider>();
footprint.isTrigger=true;
footprint.center=MegaronConfig.FootprintOffset+Vector3.down*(MegaronConfig.Height*.5f-1f);
footprint.size=new Vector3(MegaronConfig.Width,2.2f,MegaronConfig.Length);
var characterDirection=body.GetComponent<CharacterDirection>();
// Gets the pivot as its target but is disabled, so it no longer turns the body itself.
if(characterDirection){characterDirection.targetTransform=pivot;characterDirection.enabled=false;}
// Added to the prefab, so every spawned instance carries these components.
body.AddComponent<MegaronBodyDriver>();
body.AddComponent<MegaronRuntimeSetup>();
body.AddComponent<MegaronSkillRuntime>();
body.AddComponent<MegaronLaserInput>();
body.AddComponent<MegaronPassengerCarrier>();
body.AddComponent<MegaronTeleportMap>();
body.AddComponent<MegaronCoreMonitor>();
body.AddComponent<MegaronEliteBody>();
// The death state is replaced only when the donor has a CharacterDeathBehavior.
var death=body.GetComponent<CharacterDeathBehavior>();if(death)death.deathState=new SerializableEntityStateType(typeof(MegaronLiveCoreDeathState));
MegaronApi.Camera(body);
// Reset both donor state machines to plain main/idle states.
foreach(var machine in body.GetComponents<EntityStateMachine>())
    if(machine.customName=="Body"){machine.mainStateType=new SerializableEntityStateType(typeof(GenericCharacterMain));machine.initialStateType=machine.mainStateType;}
    else if(machine.customName=="Weapon"){machine.mainStateType=new SerializableEntityStateType(typeof(Idle));machine.initialStateType=machine.mainStateType;}
MegaronWeaponBinding.Configure(body);
var skills=body.GetComponent<SkillLocator>();
// Keep the passive slot enabled with an informational icon.
skills.passiveSkill.enabled=true;
skills.passiveSkill.icon=MegaronAssets.Icon;
skills.passiveSkill.skillNameToken="MEGARON_PASSIVE_NAME";
skills.passiveSkill.skillDescriptionToken="MEGARON_PASSIVE_DESC";
// Def builds and registers each SkillDef, and Slot wraps it in a one-variant family. The cannons
// pass hold as true, so they do not require a fresh key press.
skills.primary=Slot(body,"Primary",Def("Heavy Cannon",typeof(MegaronLiveSingleCannonState),MegaronConfig.SingleCooldown.Value,"Fire one fast heavy shell for <style=cIsDamage>100% damage</style>. Level-one base: 750 damage before armor and items.",true));
skills.secondary=Slot(body,"Secondary",Def("Triple Cannon",typeof(MegaronLiveTripleCannonState),MegaronConfig.CannonCooldown.Value,"Fire three fast explosive shells, each for <style=cIsDamage>100% damage</style>. Level-one base damage is 750 per shell (2250 for three hits), before armor, criticals and items. Moving remains available.",true));
skills.utility=Slot(body,"Utility",Def("Teleport",typeof(MegaronLiveTeleportState),MegaronConfig.TeleportCooldown.Value,"Press once to aim a circle on solid ground, then press again to teleport there in white-violet lightning. Range 500 m. T opens the zoomable destination map. Cancel targeting with Escape.",false));
skills.special=Slot(body,"Special",Def("Storm Array",typeof(MegaronLiveStormState),MegaronConfig.StormCooldown.Value,"Charge all three red turret spikes, then send tracking lightning into <style=cIsDamage>every ground and flying enemy within 200 m</style> with lightning and large explosions. Default 100% damage per enemy; overlapping blasts count once per cast.",false));
// Index 0 is read because each family built by Slot holds exactly one variant.
RuntimeSkills=new[]{skills.primary.skillFamily.variants[0].skillDef,skills.secondary.skillFamily.variants[0].skillDef,skills.utility.skillFamily.variants[0].skillDef,skills.special.skillFamily.variants[0].skillDef};
// This def is registered in the pack but bound to none of the four SkillLocator slots; it gets its
// own GenericSkill below.
RuntimeLaserSkill=Def("Mega Laser",typeof(MegaronLiveLaserState),MegaronConfig.LaserCooldown.Value,"Extra ability (default V): charge the gun, fire a straight laser and detonate a Mega Bomb at impact. Deals 50,000% damage to enemies within 250 m. Configure the key and cooldown in Mod Options.",false);
// The laser key is custom; it still gets its own native skill and family.
var laserFamily=ScriptableObject.CreateInstance<SkillFamily>();laserFamily.name="MegaronMegaLaserFamily";laserFamily.variants=new[]{new SkillFamily.Variant{skillDef=RuntimeLaserSkill,viewableNode=new ViewablesCatalog.Node(RuntimeLaserSkill.skillNameToken,false,null)}};
pack.skillFamilies.Add(new[]{laserFamily});
// The family is attached through the member name "_skillFamily", in the same way as in Slot.
var laserSkill=body.AddComponent<GenericSkill>();laserSkill.skillName="MegaronMegaLaser";laserSkill.hideInCharacterSelect=false;MegaronApi.Set(laserSkill,"_skillFamily",laserFamily);
// Lobby preview: one inert clone of the model at 12 % scale.
var display=PrefabAPI.InstantiateClone(MegaronAssets.Model,"MegaronDisplay",false);
// The display gets its own CharacterModel but shares the body's empty item display rule set.
display.transform.localScale=Vector3.one*.12f;var displayCharacter=display.AddComponent<CharacterModel>();
displayCharacter.baseRendererInfos=display.GetComponentsInChildren<Renderer>(true).Where(MegaronSurfaceAppearance.NativeSurface).Select(MegaronSurfaceAppearance.RendererInfo).ToArray();displayCharacter.itemDisplayRuleSet=character.itemDisplayRuleSet;
DefaultSkin(display,displayCharacter,"MegaronDisplaySkin");display.SetActive(true);
var survivor=ScriptableObject.CreateInstance<SurvivorDef>();
survivor.cachedName="TankUniversalMegaron";
survivor.bodyPrefab=body;survivor.displayPrefab=display;
survivor.displayNameToken="MEGARON_NAME";survivor.descriptionToken="MEGARON_DESCRIPTION";
// Fast, highly visible primary colour for menus and HUD identity.
survivor.primaryColor=b.bodyColor;survivor.desiredSortPosition=105f;
// Body, survivor and the two buffs from MegaronEliteGrowth are added here; the skill defs and
// families were already added by Def and Slot.
pack.bodyPrefabs.Add(new[]{body});pack.survivorDefs.Add(new[]{survivor});pack.buffDefs.Add(new[]{MegaronEliteGrowth.CreateGrowthBuff(),MegaronEliteGrowth.CreatePowerBuff()});
// Every activation state used by Def and EmptyDef has to be listed here to be registered with the
// game.
pack.entityStateTypes.Add(new[]{typeof(MegaronLiveSingleCannonState),
typeof(MegaronLiveTripleCannonState),
typeof(MegaronLiveTeleportState),
typeof(MegaronLiveStormState),
typeof(MegaronLiveEmptyState),
typeof(MegaronLiveCoreDeathState),
typeof(MegaronLiveLaserState)});
// These tokens are the ones referenced by the body, survivor, passive and skin set up above.
LanguageAPI.Add("MEGARON_NAME","Megaron");LanguageAPI.Add("MEGARON_SUBTITLE","Digital Behemoth");
LanguageAPI.Add("MEGARON_SKIN","Tank Universal Megaron");
LanguageAPI.Add("MEGARON_PASSIVE_NAME","Gorgons Elite");
LanguageAPI.Add("MEGARON_PASSIVE_DESC","Each kill grants <style=cIsUtility>+0.05% movement speed</style>, <style=cIsHealing>+0.05% maximum health</style>, <style=cIsDamage>+0.05% damage</style> and <style=cIsDamage>+0.2 percentage points of critical chance</style> for this run. Each damaging enemy hit grants +0.04% speed, maximum health and damage, and +0.1 percentage points of critical chance. Bonuses add together and survive stages and revives, then reset next run. Elite kills do not copy aspects. <style=cIsVoid>Void Pursuit:</style> The Void hunts Megaron with extra Reaver, Jailer and Devastator patrols on every combat stage. 7500 starting health and 350 armor. Immune to fall damage and knockback. Independent turret aim, 250 m radar with chest markers, four passenger positions and a standing deck. Cannot jump. Items affect stats. At 20% health, smoke appears. At 10%, electricity sparks and a map-wide alarm sounds. Healing above these thresholds clears the warnings. Death triggers a 50-second core countdown, detonate call and 50,000% damage explosion within 250 m. The core blast can kill teammates. Escape the marked sphere and follow the green evacuation beam.");
LanguageAPI.Add("MEGARON_DESCRIPTION","Tank Universal's giant Megaron. M1: heavy shell. M2: triple volley. Shift: instant lightning teleport. R: 200 m Storm Array. T: select a teleport destination. Attracts extra Void patrols on combat stages. <style=cIsHealth>Warning: contains some flashing lights.</style>");
}
static ChildLocator.NameTransformPair Pair(string name,Transform transform)=>new ChildLocator.NameTransformPair{name=name,transform=transform};
/// <summary>
/// Creates a teleport skill def for the teleport state and a combat skill def for any other state.
/// The name is turned into a skill name and tokens: "Heavy Cannon" becomes "MegaronHeavyCannon",
/// with tokens "MEGARONHEAVYCANNON_NAME" and "MEGARONHEAVYCANNON_DESC". Each call also adds
/// language entries and a pack entry, so calling it twice with the same name registers duplicates.
/// </summary>
SkillDef Def(string name,Type state,float cooldown,string description,bool hold){
SkillDef def=state==typeof(MegaronLiveTeleportState)?ScriptableObject.CreateInstance<MegaronTeleportSkillDef>():(SkillDef)ScriptableObject.CreateInstance<MegaronCombatSkillDef>();
// A state without a mapped action, such as the empty state, gets MegaronCombatAction.None.
if(def is MegaronCombatSkillDef megaron)megaron.Action=state==typeof(MegaronLiveSingleCannonState)?MegaronCombatAction.Single:state==typeof(MegaronLiveTripleCannonState)?MegaronCombatAction.Triple:state==typeof(MegaronLiveStormState)?MegaronCombatAction.Storm:state==typeof(MegaronLiveLaserState)?MegaronCombatAction.Laser:MegaronCombatAction.None;
def.name=def.skillName="Megaron"+name.Replace(" ","");def.skillNameToken=def.skillName.ToUpperInvariant()+"_NAME";
def.skillDescriptionToken=def.skillName.ToUpperInvariant()+"_DESC";
// Any state without its own icon falls back to the general Megaron icon.
def.icon=state==typeof(MegaronLiveSingleCannonState)?MegaronAssets.SingleIcon:state==typeof(MegaronLiveTripleCannonState)?MegaronAssets.TripleIcon:state==typeof(MegaronLiveTeleportState)?MegaronAssets.TeleportIcon:state==typeof(MegaronLiveStormState)?MegaronAssets.StormIcon:MegaronAssets.Icon;
def.activationState=new SerializableEntityStateType(state);
// Single stock, and the cooldown starts on use. Storm, teleport and laser can interrupt at
// PrioritySkill level, while the cannons use Skill. Only cannons, storm and laser count as combat
// skills, and sprinting neither cancels nor is cancelled by any of them.
def.activationStateMachineName="MegaronWeapon";def.baseMaxStock=1;def.rechargeStock=1;def.requiredStock=1;def.stockToConsume=1;def.baseRechargeInterval=cooldown;def.beginSkillCooldownOnSkillEnd=false;def.fullRestockOnAssign=true;def.resetCooldownTimerOnUse=true;def.interruptPriority=state==typeof(MegaronLiveStormState)||state==typeof(MegaronLiveTeleportState)||state==typeof(MegaronLiveLaserState)?InterruptPriority.PrioritySkill:InterruptPriority.Skill;def.mustKeyPress=!hold;def.isCombatSkill=state==typeof(MegaronLiveTripleCannonState)||state==typeof(MegaronLiveSingleCannonState)||state==typeof(MegaronLiveStormState)||state==typeof(MegaronLiveLaserState);def.cancelSprintingOnActivation=false;def.canceledFromSprinting=false;
LanguageAPI.Add(def.skillNameToken,name);LanguageAPI.Add(def.skillDescriptionToken,description);
pack.skillDefs.Add(new[]{def});return def;}
/// <summary>
/// A max stock of zero with a required stock of one means the skill can never fire. "Primary"
/// becomes the skill name "MegaronPrimaryUnassigned".
/// </summary>
SkillDef EmptyDef(string slot){var def=Def(slot+" Unassigned",typeof(MegaronLiveEmptyState),0f,"No ability assigned in this prototype.",false);def.baseMaxStock=0;def.requiredStock=1;def.stockToConsume=0;return def;}
/// <summary>
/// Reuses the locator's existing GenericSkill for the named slot, or adds one if it is missing. Any
/// name other than Primary, Secondary or Utility maps to the special slot.
/// </summary>
GenericSkill Slot(GameObject body,string name,SkillDef def){var family=ScriptableObject.CreateInstance<SkillFamily>();family.name="Megaron"+name+"Family";family.variants=new[]{new SkillFamily.Variant{skillDef=def,viewableNode=new ViewablesCatalog.Node(def.skillNameToken,false,null)}};pack.skillFamilies.Add(new[]{family});
var locator=body.GetComponent<SkillLocator>();var skill=name=="Primary"?locator.primary:name=="Secondary"?locator.secondary:name=="Utility"?locator.utility:locator.special;
if(!skill)skill=body.AddComponent<GenericSkill>();skill.skillName=name;skill.hideInCharacterSelect=false;MegaronApi.Set(skill,"_skillFamily",family);return skill;}
/// <summary>
/// When the running game has a RoR2.SkinDefParams type, a params object is created and attached to
/// the skin, and the renderer infos go there; otherwise they are written onto the SkinDef itself.
/// </summary>
static void DefaultSkin(GameObject model,CharacterModel character,string name){
var skin=ScriptableObject.CreateInstance<SkinDef>();skin.name=name;skin.nameToken="MEGARON_SKIN";skin.rootObject=model;skin.baseSkins=Array.Empty<SkinDef>();skin.icon=MegaronAssets.Icon;
var skinParams=(object)skin;var skinParamsType=typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
if(skinParamsType!=null){skinParams=ScriptableObject.CreateInstance(skinParamsType);MegaronApi.Set(skin,"skinDefParams",skinParams);}
MegaronApi.Set(skinParams,"rendererInfos",character.baseRendererInfos);
// Each listed member that exists as an array field or property is set to an empty array of its
// element type. Names that are not found, or are not arrays, are skipped.
foreach(var field in new[]{"gameObjectActivations","meshReplacements","projectileGhostReplacements","minionSkinReplacements"}){var f=skinParams.GetType().GetField(field,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);var p=skinParams.GetType().GetProperty(field,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);var type=f?.FieldType??p?.PropertyType;if(type!=null&&type.IsArray)MegaronApi.Set(skinParams,field,Array.CreateInstance(type.GetElementType(),0));}
// Replaces any existing skin list, so this becomes the only skin on the controller.
var controller=model.GetComponent<ModelSkinController>();if(!controller)controller=model.AddComponent<ModelSkinController>();controller.skins=new[]{skin};}}
}
