/*
 * Stores a loan ledger inside the game's save JSON under the "markLoans" key. The JsonUtility
 * hooks tie each SaveData instance to its ledger through a weak table: reading attaches the parsed
 * ledger, and writing injects it. The LoadGame and reset hooks then make that ledger, or a fresh
 * one, the plugin's live state. An unreadable ledger is flagged, blocks later writes and turns off
 * financial actions. Further host-only patches hook loan defaults and quota changes into day
 * progression, scene changes and debt payment, and save writes are routed through AtomicFile.
 */
using System; using System.Collections.Generic; using System.IO; using System.Runtime.CompilerServices; using HarmonyLib; using Mirror; using Newtonsoft.Json.Linq; using UnityEngine;
namespace MarkLoans
{internal static class Persistence
{internal const string Key="markLoans";static readonly ConditionalWeakTable<SaveData,Attached> Attachments=new ConditionalWeakTable<SaveData,Attached>();
/// <summary>
/// Reads SaveManager's non-public currentSaveData by name; it tells whether a given SaveData is the
/// live save.
/// </summary>
internal static readonly AccessTools.FieldRef<SaveManager,SaveData> Current=AccessTools.FieldRefAccess<SaveManager,SaveData>("currentSaveData");
internal static readonly AccessTools.FieldRef<SaveManager,bool> HasLoaded=AccessTools.FieldRefAccess<SaveManager,bool>("hasLoadedGame");
/// <summary>
/// Side state for one SaveData: its ledger and whether the stored ledger failed to parse or
/// validate.
/// </summary>
sealed class Attached{public Ledger Ledger;public bool Invalid;}
/// <summary>
/// Runs after every JsonUtility.FromJson and ignores results that are not SaveData. A missing key
/// gives an empty ledger, and any exception sets Invalid instead of propagating.
/// </summary>
internal static void AttachRead(string json,object result)
{if(!(result is SaveData data))return;var a=Attachments.GetOrCreateValue(data);try
{var token=JObject.Parse(json)[Key];a.Ledger=token==null?new Ledger():Codec.Read<Ledger>(token.ToString());a.Ledger.Validate();}
catch(Exception e){a.Invalid=true;Plugin.Instance.Logger.LogError("Mark Loans save data could not be read: "+e.Message);}}

internal static void AttachWrite(object obj,ref string json)
{if(!(obj is SaveData data))return;var a=Attachments.GetOrCreateValue(data);
// On the host, once a ledger is loaded, writing the live save takes a fresh snapshot of the plugin
// state.
if(NetworkServer.active&&SaveManager.Instance!=null&&data==Current(SaveManager.Instance)&&Plugin.Instance.Loaded)a.Ledger=Plugin.Instance.State;
// Throwing makes the save itself fail, so a damaged stored ledger is never replaced. A null ledger
// leaves the game's JSON untouched.
if(a.Invalid)throw new InvalidOperationException("Refusing to overwrite an unreadable Mark Loans ledger.");if(a.Ledger==null)return;
var token=JObject.Parse(json);token[Key]=JToken.Parse(Codec.Write(a.Ledger));json=token.ToString(Newtonsoft.Json.Formatting.Indented);}

/// <summary>
/// Acts only on the host, and only when this LoadGame call moved hasLoadedGame from false to true.
/// A save with no attachment gets an empty ledger, because GetOrCreateValue creates a blank entry.
/// </summary>
internal static void OnLoad(SaveManager manager,bool wasLoaded)
{if(!NetworkServer.active||wasLoaded||!HasLoaded(manager)||Current(manager)==null)return;var a=Attachments.GetOrCreateValue(Current(manager));
Plugin.Instance.State=a.Ledger??new Ledger();Plugin.Instance.Loaded=!a.Invalid;Plugin.Instance.Faulted=!Plugin.Instance.StartupHealthy||a.Invalid;
// Clears any pending proposal and loss request so they cannot carry over into the loaded save.
Plugin.Instance.CancelProposal(null);Plugin.Instance.ResetLossRequest();
if(a.Invalid)Plugin.Instance.Logger.LogError("Financial actions disabled because the save ledger is damaged.");}
/// <summary>
/// LastWriteSucceeded is cleared before each write and set only after AtomicFile.Write returns, so
/// a throwing write leaves it false.
/// </summary>
internal static bool LastWriteSucceeded;internal static bool Resetting;internal static SaveData ResetOriginal;
internal static void NewRun(){if(!NetworkServer.active)return;Plugin.Instance.State=new Ledger();Plugin.Instance.ResetLossRequest();Plugin.Instance.Loaded=true;Plugin.Instance.Faulted=!Plugin.Instance.StartupHealthy;Plugin.Instance.CancelProposal(null);}
/// <summary>
/// Stands in for File.WriteAllText(string,string), so it must stay static with that parameter list.
/// </summary>
internal static void WriteAtomic(string path,string contents){LastWriteSucceeded=false;AtomicFile.Write(path,contents);LastWriteSucceeded=true;}}

[HarmonyPatch(typeof(JsonUtility),"FromJson",new Type[]{typeof(string),typeof(Type)})]
static class ReadSavePatch{static void Postfix(string json,object __result){Persistence.AttachRead(json,__result);}}
[HarmonyPatch(typeof(JsonUtility),"ToJson",new Type[]{typeof(object),typeof(bool)})]
static class WriteSavePatch{static void Postfix(object obj,ref string __result){Persistence.AttachWrite(obj,ref __result);}}
/// <summary>
/// The prefix captures hasLoadedGame before the original runs, and the postfix compares against it.
/// </summary>
[HarmonyPatch(typeof(SaveManager),nameof(SaveManager.LoadGame))]
static class LoadPatch{static void Prefix(SaveManager __instance,out bool __state){__state=Persistence.HasLoaded(__instance);}static void Postfix(SaveManager __instance,bool __state){Persistence.OnLoad(__instance,__state);}}
/// <summary>
/// The finalizer clears the reset flags even when the reset throws. Returning the exception lets it
/// still propagate.
/// </summary>
[HarmonyPatch(typeof(SaveManager),"ResetCurrentSaveToDefaults")]
static class ResetPatch{static void Prefix(SaveManager __instance){Persistence.Resetting=NetworkServer.active;Persistence.ResetOriginal=Persistence.Current(__instance);}static Exception Finalizer(Exception __exception){Persistence.Resetting=false;Persistence.ResetOriginal=null;return __exception;}}
[HarmonyPatch(typeof(SaveManager),"SaveGameDataToFile")]
static class AtomicSavePatch
{
/// <summary>
/// During a reset, a save of a SaveData that is now current but is not the pre-reset object means
/// the reset installed a new save. A new run begins, and recording that object stops its later
/// saves from resetting again.
/// </summary>
static void Prefix(SaveData saveData)
{if(Persistence.Resetting&&!ReferenceEquals(saveData,Persistence.ResetOriginal)&&SaveManager.Instance!=null&&ReferenceEquals(saveData,Persistence.Current(SaveManager.Instance)))
{Persistence.NewRun();Persistence.ResetOriginal=saveData;}}
/// <summary>
/// Redirects every File.WriteAllText(string,string) call to WriteAtomic. If none is found, the
/// exception makes the patch fail.
/// </summary>
static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction>instructions)
{var original=AccessTools.Method(typeof(File),nameof(File.WriteAllText),new Type[]{typeof(string),typeof(string)});
var replacement=AccessTools.Method(typeof(Persistence),nameof(Persistence.WriteAtomic));bool found=false;
foreach(var instruction in instructions){if(instruction.Calls(original)){instruction.operand=replacement;found=true;}yield return instruction;}
if(!found)throw new MissingMethodException("The game's save writer changed; Mark Loans cannot ensure atomic saves.");}}

[HarmonyPatch(typeof(GameManager),"OnTimerEnd")]
static class TimerEndPatch{static bool Prefix(GameManager __instance,ref System.Collections.IEnumerator __result)
{if(!Plugin.Instance.EndDay(__instance.daysPassed))return true;
Plugin.Instance.BeginLoanLoss();__result=System.Linq.Enumerable.Empty<object>().GetEnumerator();return false;}}
[HarmonyPatch(typeof(GameManager),"ProgressGame")]
static class ProgressLoanDeadlinePatch
{static bool Prefix(GameManager __instance)
{if(!NetworkServer.active||!Plugin.Instance.Loaded||__instance.state==GameState.GameOver)return true;
bool expired=Plugin.Instance.State.HasDefaultedLoan;
if(__instance.state==GameState.DayPhase)expired=Plugin.Instance.EndDay(__instance.daysPassed);
if(!expired)return true;Plugin.Instance.BeginLoanLoss();return false;}}
/// <summary>
/// __0 is the target scene name. While a loan is in default, the home and casino scenes are
/// redirected to the lose scene.
/// </summary>
[HarmonyPatch(typeof(NetworkManager),"ServerChangeScene")]
static class DefaultLossRedirectPatch
{static void Prefix(ref string __0)
{if(NetworkServer.active&&Plugin.Instance.Loaded&&Plugin.Instance.State.HasDefaultedLoan&&
(__0=="HomeScene"||__0=="CasinoScene"))__0="LoseStateScene";}}
[HarmonyPatch(typeof(GameManager),"ServerPayDebt")]
static class FailedLoanQuotaRewardPatch
{static bool Prefix(){return !NetworkServer.active||!Plugin.Instance.Loaded||!Plugin.Instance.State.HasDefaultedLoan;}}

/// <summary>
/// Closes a day only when the setter advances daysPassed by exactly one during DayPhase, passing
/// the old day.
/// </summary>
[HarmonyPatch(typeof(GameManager),"set_NetworkdaysPassed")]
static class DayPatch
{static void Prefix(GameManager __instance,int value){if(NetworkServer.active&&__instance.state==GameState.DayPhase&&value==__instance.daysPassed+1)Plugin.Instance.EndDay(__instance.daysPassed);}}
[HarmonyPatch(typeof(GameManager),"ProgressNextQuota")]
static class QuotaPatch
{
/// <summary>
/// Removes the loan's quota share, floored at zero. For example, 1000 minus 300 gives 700, but 1000
/// minus 1200 gives 0.
/// </summary>
static void Prefix(GameManager __instance){if(!NetworkServer.active||!Plugin.Instance.Loaded)return;__instance.currentQuota=BigNumber.Max(BigNumber.Zero,__instance.currentQuota-Plugin.Instance.State.ClearQuota());}
/// <summary>
/// Adds the loan's share for the new quota, based on daysPassed after the original has run.
/// </summary>
static void Postfix(GameManager __instance){if(!NetworkServer.active||!Plugin.Instance.Loaded)return;__instance.currentQuota+=Plugin.Instance.State.ApplyQuota(__instance.daysPassed);}}

[HarmonyPatch(typeof(CustomNetworkManager),nameof(CustomNetworkManager.OnStartServer))]
static class ServerStartPatch{static void Postfix()=>Wire.RegisterServer();}
/// <summary>
/// Registers the reply handler before the base connect logic runs.
/// </summary>
[HarmonyPatch(typeof(CustomNetworkManager),nameof(CustomNetworkManager.OnClientConnect))]
static class ClientStartPatch{static void Prefix()=>Wire.RegisterClient();}
[HarmonyPatch(typeof(CustomNetworkManager),nameof(CustomNetworkManager.OnStopClient))]
static class ClientStopPatch{static void Postfix()=>Plugin.Instance.StopSession();}
[HarmonyPatch(typeof(EscapeMenu),nameof(EscapeMenu.ToggleEscapeMenu))]
static class EscapePatch{static bool Prefix()=>!Plugin.Instance.Menu.BlocksEscape;}}
