/*
 * Adds two coal-powered handheld harvesting tools and a towable cargo cart to the game through
 * Harmony patches. Apply stores the mod host and patches object database and scene startup so the
 * tools are built by cloning the arbalest, given forge recipes, and the hauler is added as a
 * hammer build piece. For the local player, ReadTrigger swallows attack input while a tool is
 * equipped and opens a short hold window. UpdateTools then, on a throttle, finds a target, spends
 * fuel kept in the item's custom data, strikes, and writes the spinning tool's hash into the
 * player's ZDO. SurtlingMotor reads that value so every client spins the rotor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Gunworks;
using HarmonyLib;
using UnityEngine;
namespace Solrenia.FieldArtillery
{internal static class SurtlingTools
{internal const string Chainsaw="solrenia_surtling_chainsaw";
internal const string Drill="solrenia_surtling_drill";
internal const string Hauler="solrenia_surtling_hauler";
internal const string MotorKey="solrenia.fieldartillery.harvest.motor";
private const string FuelKey="solrenia.fieldartillery.harvest.charge";
/// <summary>
/// One Coal yields this many strikes; the stored charge counts pulses left after the current one,
/// so it never exceeds 7.
/// </summary>
private const int PulsesPerCoal=8;
private sealed class Tool
{
public readonly string Id,Mesh,Name,Target;
/// <summary>
/// Serves as the ToolsByHash key and as the value written under MotorKey, which SurtlingMotor
/// compares against the player's equipped-item values.
/// </summary>
public readonly int Hash;
public readonly (string Item,int Amount)[] Cost;
/// <summary>
/// Built on the first Register call and reused afterwards, so repeated registrations don't clone a
/// second prefab.
/// </summary>
public GameObject Prefab;
public Tool(string id,string mesh,string name,string target,(string,int)[] cost)
{
Id=id;Mesh=mesh;Name=name;Target=target;Hash=id.GetStableHashCode();Cost=cost;
}
}
private static readonly Tool[] Tools=[new(Chainsaw,"surtling-chainsaw","Surtling Chainsaw","trees and logs",[("Iron",18),("RoundLog",8),("Bronze",4),("SurtlingCore",5)]),new(Drill,"surtling-drill","Surtling Drill","rock and ore",[("Iron",20),("RoundLog",6),("Bronze",6),("SurtlingCore",6)])];
private static readonly (string Item,int Amount)[] HaulerCost=[("FineWood",24),("BronzeNails",20),("Resin",12),("SurtlingCore",2)];
/// <summary>
/// ToDictionary throws on duplicate keys, so every tool id must hash differently.
/// </summary>
private static readonly Dictionary<int,Tool> ToolsByHash=Tools.ToDictionary(tool=>tool.Hash);
private static Transform holder;
private static GameObject hauler;
private static Gunworks.IModHost host;
/// <summary>
/// Per-player timestamps in Time.time seconds: the hold window, how long the motor shows as
/// spinning, and three throttles.
/// </summary>
private sealed class Controls{public float InputUntil;public float MotorUntil;public float NextWork;public float NextFuelHint;public float NextCollect;}
/// <summary>
/// Entries are keyed weakly, so a destroyed player's state is released with it.
/// </summary>
private static readonly ConditionalWeakTable<Player,Controls> Inputs=new();
internal static void Apply(string pluginId,Gunworks.IModHost modHost)
{
host=modHost;
var harmony=new Harmony(pluginId);
// Postfixes run at Priority.Last so they follow other postfixes. Register is patched on both Awake
// and CopyOtherDB, so it must tolerate running more than once.
void After(Type type,string target,string method){harmony.Patch(AccessTools.Method(type,target),postfix:new HarmonyMethod(typeof(SurtlingTools),method){priority=Priority.Last});}After(typeof(ObjectDB),nameof(ObjectDB.Awake),nameof(Register));
After(typeof(ObjectDB),nameof(ObjectDB.CopyOtherDB),nameof(Register));
After(typeof(ZNetScene),nameof(ZNetScene.Awake),nameof(RegisterScene));
After(typeof(Player),nameof(Player.Update),nameof(UpdateTools));
After(typeof(Vagon),nameof(Vagon.GetHoverText),nameof(HitchPrompt));
// A prefix, so the attack flags are changed before SetControls acts on them.
harmony.Patch(AccessTools.Method(typeof(Player),nameof(Player.SetControls)),prefix:new HarmonyMethod(typeof(SurtlingTools),nameof(ReadTrigger)){priority=Priority.Last});
// The overload is chosen by its exact parameter types.
harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData),nameof(ItemDrop.ItemData.GetTooltip),[typeof(ItemDrop.ItemData),typeof(int),typeof(bool),typeof(float),typeof(int),typeof(bool)]),postfix:new HarmonyMethod(typeof(SurtlingTools),nameof(FuelTooltip)));
SurtlingHarvest.Apply(harmony);
}
/// <summary>
/// The hauler needs ZNetScene, which may not exist during the first ObjectDB pass, so Register runs
/// again once the scene wakes.
/// </summary>
private static void RegisterScene(ZNetScene __instance){if(ObjectDB.instance!=null)Register(ObjectDB.instance);}
private static void Register(ObjectDB __instance)
{
var stock=__instance.GetItemPrefab("CrossbowArbalest");var hammer=__instance.GetItemPrefab("Hammer");
// Without both base prefabs nothing can be cloned or registered, so the pass is skipped.
if(stock==null||hammer==null)return;
var pieces=hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
foreach(var tool in Tools)
{
if(tool.Prefab==null)tool.Prefab=BuildTool(__instance,stock,tool);
// The Contains check keeps repeated passes from adding the same item twice.
if(!__instance.m_items.Contains(tool.Prefab))__instance.m_items.Add(tool.Prefab);
HandheldArsenal.RegisterRecipe(__instance,tool.Prefab,"forge",tool.Cost,pieces,2);
}
HandheldArsenal.RefreshItems(__instance);
var scene=ZNetScene.instance;if(scene==null)return;
var cart=scene.GetPrefab("Cart")??pieces.Find(piece=>piece.name=="Cart");
// BuildHauler calls GetComponent on each cost item without a null check, so it only runs once all
// cost items exist.
if(hauler==null&&cart!=null&&HaulerCost.All(cost=>__instance.GetItemPrefab(cost.Item)!=null))hauler=BuildHauler(__instance,cart,pieces);
if(hauler!=null&&!pieces.Contains(hauler))pieces.Add(hauler);
// Registers only non-null prefabs that the scene doesn't already hold under their name as this
// same instance.
host.AddPrefabs(scene,Tools.Select(tool=>tool.Prefab).Append(hauler).Where(asset=>asset!=null&&scene.GetPrefab(asset.name)!=asset));
}
private static GameObject BuildTool(ObjectDB db,GameObject stock,Tool tool)
{
var item=HandheldArsenal.CloneItem(stock,tool.Id,out ItemDrop.ItemData.SharedData shared);
shared.m_name=tool.Name;
shared.m_description=$"Hold primary attack to harvest {tool.Target}. One Coal powers {PulsesPerCoal} work pulses. Harvested materials go to your attached Surtling Hauler or backpack.";
shared.m_icons=[Files.Icon(host,tool.Mesh)];shared.m_weight=tool.Id==Chainsaw?3f:3.5f;shared.m_useDurability=false;shared.m_maxQuality=1;
// Clears damage and both attacks, so the cloned crossbow keeps only its shell; ReadTrigger also
// stops the attack input.
shared.m_damages=new();shared.m_damagesPerLevel=new();shared.m_ammoType="";shared.m_attack=new();shared.m_secondaryAttack=new();
shared.m_skillType=tool.Id==Chainsaw?Skills.SkillType.WoodCutting:Skills.SkillType.Pickaxes;
var attach=item.transform.Find("attach");attach.GetComponent<WeaponLoadState>().enabled=false;
// Hides the stock weapon's visuals under attach, so only the new housing shows.
foreach(Transform child in attach)child.gameObject.SetActive(false);
var housing=HandheldArt.BuildModel(db,host,attach,$"{tool.Mesh}-frame",true);
var rotor=HandheldArt.BuildModel(db,host,housing.transform,$"{tool.Mesh}-rotor",true);
// The chainsaw's rotor turns about the x axis and the drill's about z.
bool chain=tool.Id==Chainsaw;rotor.transform.localPosition=chain?new(.094f,.034f,.176f):new(0f,.044f,.217f);
housing.AddComponent<SurtlingMotor>().Configure(rotor.transform,chain?Vector3.right:Vector3.forward,tool.Hash);
return item;
}
private static GameObject BuildHauler(ObjectDB db,GameObject stock,List<GameObject> pieces)
{
// The holder is inactive and survives scene loads, so the instantiated template stays dormant and
// isn't destroyed.
if(holder==null){var root=new GameObject("Surtling hauler prefab");root.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(root);holder=root.transform;}
var freshHauler=UnityEngine.Object.Instantiate(stock,holder,false);freshHauler.name=Hauler;
var piece=freshHauler.GetComponent<Piece>();piece.m_name="Surtling Hauler";
piece.m_description="A furnace-topped cargo cart with a light hitch. Picked-up harvests go straight into its cargo hold while towing.";
piece.m_category=Piece.PieceCategory.Crafting;
piece.m_craftingStation=pieces.Find(prefab=>prefab.name=="piece_workbench")?.GetComponent<CraftingStation>();
piece.m_resources=HaulerCost.Select(cost=>new Piece.Requirement{m_resItem=db.GetItemPrefab(cost.Item).GetComponent<ItemDrop>(),m_amount=cost.Amount,m_recover=true}).ToArray();
var cart=freshHauler.GetComponent<Vagon>();cart.m_name=piece.m_name;cart.m_baseMass=12;cart.m_itemWeightMassFactor=.08f;cart.m_playerExtraPullMass=0;
cart.m_detachDistance=3.65f;cart.m_attachPoint.localPosition=new(cart.m_attachPoint.localPosition.x,.68f,cart.m_attachPoint.localPosition.z);
// Cargo hold of 8 by 4, or 32 slots.
cart.m_container.m_name="Surtling Hauler Cargo";cart.m_container.m_width=8;cart.m_container.m_height=4;
HaulerArt.Build(db,cart);freshHauler.AddComponent<CarriageControls>();
return freshHauler;
}
private static void HitchPrompt(Vagon __instance,ref string __result)
{
// The hauler is recognised by its display name, here and in AttachedCargo, so renaming it affects
// both.
if(__instance.m_name!="Surtling Hauler")return;
bool towing=Player.m_localPlayer!=null&&CarriageControls.CurrentTow(Player.m_localPlayer)==__instance;
__result=Localization.instance.Localize(__instance.m_name+"\n[<color=yellow><b>$KEY_Use</b></color>] "+(towing?"Unhitch":"Tow hauler"));
}
internal static Inventory AttachedCargo(Player player)
{
var towed=CarriageControls.CurrentTow(player);
if(towed==null||towed.m_name!="Surtling Hauler")return null;
// Only the owner of the cart's network view gets the inventory; otherwise null is returned, which
// SpendFuel tolerates.
var view=towed.GetComponent<ZNetView>();if(view==null||!view.IsValid()||!view.IsOwner())return null;
return towed.m_container.GetInventory();
}
/// <summary>
/// Maps an item to its tool through the stable hash of its drop prefab name; a null item or an
/// unknown name gives null.
/// </summary>
private static Tool EquippedTool(ItemDrop.ItemData item)=>item?.m_dropPrefab?.name is string id&&ToolsByHash.TryGetValue(id.GetStableHashCode(),out Tool tool)?tool:null;
private static void ReadTrigger(Player __instance,ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold)
{
if(__instance!=Player.m_localPlayer||EquippedTool(__instance.GetCurrentWeapon())==null)return;
// Each held frame pushes the window 0.22 s ahead; releasing sets it to 0, which closes it at once.
var input=Inputs.GetOrCreateValue(__instance);input.InputUntil=attackHold||attack?Time.time+.22f:0f;
attack=attackHold=secondaryAttack=secondaryAttackHold=false;
}
private static void UpdateTools(Player __instance,ZNetView ___m_nview)
{
// Only the local player's owned instance drives work, fuel and the motor value.
if(__instance!=Player.m_localPlayer||___m_nview==null||!___m_nview.IsValid()||!___m_nview.IsOwner())return;
var input=Inputs.GetOrCreateValue(__instance);
var backpack=__instance.GetInventory();
var weapon=__instance.GetCurrentWeapon();
var tool=EquippedTool(weapon);
bool wantsWork=tool!=null&&input.InputUntil>=Time.time&&__instance.CanMove()&&!__instance.IsAttached()&&!__instance.IsDead()&&!__instance.InIntro()&&!__instance.IsTeleporting()&&!__instance.InDodge()&&!__instance.IsBlocking()&&!__instance.InMinorAction()&&!CarriageControls.InputBlocked();
var cargo=AttachedCargo(__instance);
// NextWork advances even when no target is hit, capping attempts at one every 0.19 s.
if(wantsWork&&Time.time>=input.NextWork)
{
input.NextWork=Time.time+.19f;
// Fuel is only spent after a target is found. The motor shows for 0.28 s, longer than the 0.19 s
// interval, so steady strikes keep it spinning. A target without fuel brings the hint at most
// every 1.4 s.
if(SurtlingHarvest.FindTarget(__instance,tool.Id==Chainsaw,out IDestructible target,out RaycastHit hit)&&SpendFuel(weapon,backpack,cargo))
{input.MotorUntil=Time.time+.28f;SurtlingHarvest.Strike(__instance,tool.Id==Chainsaw,target,hit);}
else if(target!=null&&Time.time>=input.NextFuelHint){input.NextFuelHint=Time.time+1.4f;__instance.Message(MessageHud.MessageType.Center,"Surtling tools need Coal.");}
}
// Zero means idle; the ZDO is written only when the value changes.
int spinning=wantsWork&&Time.time<input.MotorUntil?tool.Hash:0;
var motorZdo=___m_nview.GetZDO();if(motorZdo.GetInt(MotorKey)!=spinning)motorZdo.Set(MotorKey,spinning);
// Collection runs every 0.16 s whether or not a tool is equipped.
if(!__instance.IsDead()&&!__instance.IsTeleporting()&&Time.time>=input.NextCollect){input.NextCollect=Time.time+.16f;SurtlingHarvest.Collect(__instance,cargo);}
}
/// <summary>
/// A missing or unparsable value reads as 0, meaning the next pulse needs Coal.
/// </summary>
private static int ReadFuel(ItemDrop.ItemData item)=>item.m_customData.TryGetValue(FuelKey,out string text)&&int.TryParse(text,out int charge)?Mathf.Clamp(charge,0,PulsesPerCoal-1):0;
/// <summary>
/// Trace: charge 0 takes one Coal, backpack first and then cargo, sets charge 8 and stores 7; later
/// pulses store 6 down to 0, and the next pulse takes Coal again, giving 8 pulses per Coal.
/// </summary>
private static bool SpendFuel(ItemDrop.ItemData item,Inventory backpack,Inventory cargo)
{
int charge=ReadFuel(item);
if(charge==0)
{
var source=backpack;var coal=backpack.GetItem("Coal",-1,true);
if(coal==null){source=cargo;coal=cargo?.GetItem("Coal",-1,true);}
// source may be a null cargo, but then coal is also null and the check returns first.
if(coal==null||!source.RemoveItem(coal,1))return false;
charge=PulsesPerCoal;
}
item.m_customData[FuelKey]=(charge-1).ToString();return true;
}
/// <summary>
/// Adds the remaining charge only to plain tooltips of these tools, not crafting or appended views.
/// </summary>
private static void FuelTooltip(ItemDrop.ItemData item,bool crafting,bool appending,ref string __result){if(!crafting&&!appending&&EquippedTool(item)!=null)__result+=$"\nCoal charge <color=orange>{ReadFuel(item)} work pulses</color>";}
}
/// <summary>
/// Spins a tool's rotor and plays a motor sound from the holder's ZDO, so remote players see it
/// too.
/// </summary>
public sealed class SurtlingMotor:MonoBehaviour
{
[SerializeField]private Transform rotor;
/// <summary>
/// Serialized, so the values from Configure carry over when the prefab is instantiated.
/// </summary>
[SerializeField]private Vector3 axis;[SerializeField]private int toolHash;
private ZNetView playerView;private Quaternion rest;private float angle,rpm;private bool running;private AudioSource sound;
internal void Configure(Transform part,Vector3 rotationAxis,int hash){rotor=part;axis=rotationAxis;toolHash=hash;}
private void Start()
{
// Disables itself when not under a player, such as on a dropped item or the template.
playerView=GetComponentInParent<Player>()?.GetComponent<ZNetView>();if(playerView==null||rotor==null){enabled=false;return;}
rest=rotor.localRotation;
// Borrows the first clip and the mixer group of a stock hammer sound.
var stock=ZNetScene.instance?.GetPrefab("sfx_build_hammer_metal")?.GetComponentInChildren<ZSFX>(true);
var clip=stock?.m_audioClips?.FirstOrDefault();
if(clip!=null)
{
sound=gameObject.AddComponent<AudioSource>();sound.clip=clip;sound.playOnAwake=false;
sound.outputAudioMixerGroup=stock.GetComponent<AudioSource>()?.outputAudioMixerGroup;sound.spatialBlend=1f;sound.minDistance=1.3f;sound.maxDistance=12f;sound.volume=.31f;sound.pitch=1.23f;
}
}
private void Update()
{
var zdo=playerView.IsValid()?playerView.GetZDO():null;
// Spins only when the motor value equals this tool's hash and that tool sits in a hand, so another
// held tool's model stays still.
bool spinning=zdo!=null&&zdo.GetInt(SurtlingTools.MotorKey)==toolHash&&(zdo.GetInt(ZDOVars.s_rightItem)==toolHash||zdo.GetInt(ZDOVars.s_leftItem)==toolHash);
// The sound starts only on the change from idle to spinning.
if(spinning&&!running&&sound!=null)sound.Play();running=spinning;
// Ramps toward 460 rpm at 1600 per second, so spin-up or spin-down takes about 0.29 s.
rpm=Mathf.MoveTowards(rpm,spinning?460f:0f,Time.deltaTime*1600f);
// rpm times 6 gives degrees per second: 460 rpm turns 2760 degrees per second.
if(rpm<=0)return;angle=Mathf.Repeat(angle+rpm*Time.deltaTime*6f,360f);rotor.localRotation=rest*Quaternion.AngleAxis(angle,axis);
}
}
}
