/*
 * Runs a host-side loan system over Mirror. Clients send requests of kind Hello, Quote, Propose,
 * Vote or Repay, and the host checks each one against its Ledger, its per-connection Peer records
 * and the single pending Proposal. Every money change goes through Commit, which snapshots the
 * ledger and balances, applies the change, saves the game and restores all of them if any step
 * fails. The host's Update settles votes, prunes disconnected peers and rebroadcasts snapshots
 * when tracked values change. Clients validate each received view before the menu sees it.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using BepInEx;using BepInEx.Configuration;using BepInEx.Logging;using HarmonyLib;using Mirror;using UnityEngine;using UnityEngine.SceneManagement;
namespace MarkLoans{
[BepInPlugin("local.markloans","Mark Loans",Plugin.Version)]public sealed class Plugin:BaseUnityPlugin{public const string Version="1.0.5";
/// <summary>
/// Loaded gates every financial action. Faulted stops Update and blocks Commit. StartupHealthy is
/// set only after rule validation and patching both succeed.
/// </summary>
internal static Plugin Instance;internal bool Loaded;internal bool Faulted;internal bool StartupHealthy;internal LoanMenu Menu;internal MarkVisual Visual;
private Harmony harmony;private Proposal proposal;
private ConfigEntry<double> min;private ConfigEntry<double> max;private ConfigEntry<double> step;private ConfigEntry<double> minRate;private ConfigEntry<double> maxRate;private ConfigEntry<double> duration;
/// <summary>
/// The last* fields hold the values sent in the latest Broadcast so Update can detect changes. busy
/// blocks nested Commit calls. lossRequested makes the losing-pit request happen once until
/// ResetLossRequest is called.
/// </summary>
private float nextHello;private float nextBroadcast;private bool busy;private bool snapshotSent;private bool lastReady;private int lastDay;private string lastRun;private BigNumber lastQuota;private bool lossRequested;
internal Ledger State=new Ledger();
private readonly Dictionary<NetworkConnectionToClient,Peer> peers=new Dictionary<NetworkConnectionToClient,Peer>();
/// <summary>
/// Reads GameManager's private transition flag so BeginLoanLoss does not request a scene change
/// while one is in progress.
/// </summary>
private static readonly AccessTools.FieldRef<GameManager,bool> Transitioning=AccessTools.FieldRefAccess<GameManager,bool>("_isTransitioning");
internal new ManualLogSource Logger=>base.Logger;
/// <summary>
/// Built fresh on every read from the current config values, with the overdue penalty fixed at
/// zero.
/// </summary>
internal LoanRules Rules=>new LoanRules{MinPercent=min.Value,MaxPercent=max.Value,StepPercent=step.Value,MinInterest=minRate.Value,MaxInterest=maxRate.Value,OverduePenalty=0d,VoteSeconds=duration.Value};
private void Awake(){
Instance=this;
min=Config.Bind("Loans","MinimumQuotaPercent",25.0,"Minimum borrowing percentage of base quota.");
max=Config.Bind("Loans","MaximumQuotaPercent",50.0,"Maximum borrowing percentage of base quota.");
step=Config.Bind("Loans","SliderStepPercent",5.0,"Percentage point increment; maximum is always selectable.");
minRate=Config.Bind("Interest","MinimumPercent",10.0,"One-time interest at minimum borrowing.");
maxRate=Config.Bind("Interest","MaximumPercent",50.0,"One-time interest at maximum borrowing.");
duration=Config.Bind("Voting","DurationSeconds",30.0,"Vote timeout in real seconds.");
Visual=new MarkVisual(this,Config);
Menu=gameObject.AddComponent<LoanMenu>();
Wire.Init();
harmony=new Harmony("local.markloans");
// A failed rule check or patch disables the plugin through Faulted instead of aborting load, and
// the scene hook is still registered afterwards.
try{Rules.Validate();harmony.PatchAll(typeof(Plugin).Assembly);StartupHealthy=true;}
catch(Exception exception){Faulted=true;Logger.LogError("Mark Loans disabled: "+exception);}
SceneManager.sceneLoaded+=SceneLoaded;
Logger.LogInfo("Mark Loans "+Version+" loaded. All players must install this version. Multiplayer validation pending.");}
/// <summary>
/// On the host a scene change drops any pending vote silently, because a null notice sends no
/// broadcast.
/// </summary>
private void SceneLoaded(Scene scene,LoadSceneMode mode){Menu.CloseUI();Visual.Capture();if(NetworkServer.active)CancelProposal(null);}
/// <summary>
/// Subtracts the debt already applied to the quota, floored at zero: currentQuota 1000 with debt
/// 200 gives 800, and with debt 1200 gives 0.
/// </summary>
internal BigNumber BaseQuota{get{if(Extensions.NetworkSingleton<GameManager>.Instance!=null)return BigNumber.Max(BigNumber.Zero,Extensions.NetworkSingleton<GameManager>.Instance.currentQuota-State.AppliedQuotaDebt);return BigNumber.Zero;}}
/// <summary>
/// Allows one loan per casino day, and only when that day has not been used or ended and no debt is
/// unsettled.
/// </summary>
private bool CanBorrow=>Loaded&&!Faulted&&Extensions.NetworkSingleton<GameManager>.Instance!=null&&Extensions.NetworkSingleton<GameManager>.Instance.state==GameState.Casino&&!State.HasUnsettledDebt&&!State.UsedDays.Contains(Extensions.NetworkSingleton<GameManager>.Instance.daysPassed)&&!State.EndedDays.Contains(Extensions.NetworkSingleton<GameManager>.Instance.daysPassed);
private void Update(){
if(Faulted)return;
Visual.Tick();
// Clients, including the host's own client, repeat Hello every two seconds while the menu has no
// view.
if(NetworkClient.isConnected&&Time.unscaledTime>=nextHello){nextHello=Time.unscaledTime+2f;if(Menu.View==null)Wire.Send("Hello",null,0d,false);}
if(!NetworkServer.active)return;
// A defaulted loan pre-empts everything else on the host each frame; BeginLoanLoss guards against
// repeated requests.
if(Loaded&&State.HasDefaultedLoan){BeginLoanLoss();return;}
// The keys are copied with ToList first because removing entries while enumerating the dictionary
// would throw.
foreach(NetworkConnectionToClient stale in peers.Keys.Where(x=>!NetworkServer.connections.Values.Contains(x)).ToList())peers.Remove(stale);
if(proposal!=null){
// Expiry and cancellation are checked before Passed, so a vote carried over to a new day, or one
// where borrowing is no longer allowed, never pays out.
if(Extensions.NetworkSingleton<GameManager>.Instance==null||proposal.Terms.Day!=Extensions.NetworkSingleton<GameManager>.Instance.daysPassed||!CanBorrow||proposal.Failed(NetworkTime.time))CancelProposal("Vote expired or failed. Mark's patience has left the building.");
else if(proposal.Passed(NetworkTime.time))Accept();}
if(Time.unscaledTime>=nextBroadcast){nextBroadcast=Time.unscaledTime+1f;
// Rebroadcasts at most once per second. This happens while a vote runs, before the first snapshot,
// or when the quota, day, readiness or run id differs from the last broadcast.
if(proposal!=null||!snapshotSent||lastQuota!=BaseQuota||lastDay!=(Extensions.NetworkSingleton<GameManager>.Instance?.daysPassed??0)||lastReady!=CanBorrow||lastRun!=State.RunId)Broadcast(null);}}
internal void Request(NetworkConnectionToClient conn,MarkLoanRequest request){
// Requests with a mismatched version are dropped without any reply.
if(Faulted||!conn.isAuthenticated||request.Version!=Version)return;
// Hello registers a Peer only once, keeping its session, and always answers with a fresh snapshot.
if(request.Kind=="Hello"){if(!peers.ContainsKey(conn))peers.Add(conn,new Peer());Reply(conn,null,null);return;}
// Every other kind needs a prior Hello and a spawned player object, whose position the borrow
// check uses.
if(!peers.TryGetValue(conn,out Peer peer)||conn.identity==null)return;
// Rate limit: a request arriving within 0.15 seconds of the last accepted one is ignored and does
// not reset the timer.
if(NetworkTime.time-peer.LastRequest<0.15)return;
peer.LastRequest=NetworkTime.time;
try{
if(request.Kind=="Vote"){
// Votes skip the readiness checks below and are matched to the current proposal by Id; a stale Id
// is ignored.
if(proposal==null||request.Id!=proposal.Id)return;
// The outcome is re-evaluated and broadcast only when Vote returns true.
if(proposal.Vote(peer.Session,request.Approve,NetworkTime.time)){
if(proposal.Passed(NetworkTime.time))Accept();
else if(proposal.Failed(NetworkTime.time))CancelProposal("The team said no. Mark will survive. Probably.");
else Broadcast(null);}
return;}
// Exceptions from here on are caught below and sent only to the requester as a notice.
if(!Loaded||busy)throw new InvalidOperationException("The save is not ready for financial changes.");
if(request.Kind=="Repay"){
if(Extensions.NetworkSingleton<GameManager>.Instance==null||Extensions.NetworkSingleton<GameManager>.Instance.state!=GameState.Casino)throw new InvalidOperationException("Repayment is available during the casino day.");
// Repay receives the current team balance and returns an amount, which is negated so Commit
// deducts it.
Commit(()=>-State.Repay(request.Id,Extensions.NetworkSingleton<MoneyManager>.Instance.balance));
Broadcast("Loan repaid! Mark's accountant just did a little fin dance.");
return;}
if(State.HasUnsettledDebt)throw new InvalidOperationException("Settle your existing loan or quota debt first. Mark remembers.");
if(!CanBorrow)throw new InvalidOperationException("No more loans today. My wallet needs a nap. You can still repay me.");
if(!Visual.Near(conn.identity.transform.position))throw new InvalidOperationException("Talk to Mark inside the elevator.");
if(proposal!=null)throw new InvalidOperationException("A team vote is already in progress.");
if(request.Kind=="Quote"){
// The quote is bound to the day, the base quota, the requested percent and the current rules, and
// is valid for 60 seconds.
peer.Quote=Quote.Create(Extensions.NetworkSingleton<GameManager>.Instance.daysPassed,BaseQuota,request.Percent,Rules);
peer.QuoteExpiry=NetworkTime.time+60d;
Reply(conn,null,peer.Quote);
return;}
if(request.Kind=="Propose"){
// A change in base quota between quote and proposal forces a new quote.
if(peer.Quote==null||request.Id!=peer.Quote.Id||NetworkTime.time>=peer.QuoteExpiry||peer.Quote.Day!=Extensions.NetworkSingleton<GameManager>.Instance.daysPassed||peer.Quote.BaseQuota!=BaseQuota)throw new InvalidOperationException("That quote has expired or the quota changed. Review a fresh quote.");
List<NetworkConnectionToClient> voters=NetworkServer.connections.Values.Where(x=>x.isAuthenticated).ToList();
// Every authenticated connection votes, so borrowing is refused until each one has sent Hello and
// spawned a player.
if(voters.Any(x=>x.identity==null||!peers.ContainsKey(x)))throw new InvalidOperationException("Every connected player must have Mark Loans "+Version+" and finish joining before borrowing.");
proposal=Proposal.Start(peer.Quote,peer.Session,voters.Select(x=>peers[x].Session),NetworkTime.time);
// Clears every peer's quote so none can be proposed again after this vote.
foreach(Peer other in peers.Values)other.Quote=null;
// Passed is checked at once because a freshly started proposal may already pass.
if(proposal.Passed(NetworkTime.time))Accept();else Broadcast(null);}}
catch(Exception exception){Reply(conn,exception.Message,null);Logger.LogWarning(exception.Message);}}
private void Accept(){
// Re-checks everything, since state may have changed between the vote and this call.
if(proposal==null||!CanBorrow||!proposal.Passed(NetworkTime.time))return;
Proposal accepted=proposal;
try{
Commit(()=>{
// Refuses a deposit that would push the balance past BigNumber.MaxValue.
if(Extensions.NetworkSingleton<MoneyManager>.Instance.balance+accepted.Terms.Principal>BigNumber.MaxValue)throw new InvalidOperationException("The team balance is too large for this deposit.");
// Throwing inside the change makes Commit roll back the ledger.
if(!State.Accept(accepted.Id,accepted.Terms))throw new InvalidOperationException("Today's allowance has already been used.");
return accepted.Terms.Principal;});
proposal=null;
// Shows DueDay plus one, so a DueDay of 3 reads as day 4.
Broadcast("Loan accepted: "+MoneyFormatter.FormatWithDollar(accepted.Terms.Principal,false)+" added to team funds. Due at the end of day "+(accepted.Terms.DueDay+1).ToString()+". Mark says: friendship is temporary; interest is forever.");}
catch(Exception exception){CancelProposal("Loan failed: "+exception.Message);Logger.LogError(exception);}}
/// <summary>
/// Applies a ledger change and its balance delta as one unit. The day-start balance is shifted by
/// the same delta, clamped at zero: a balance of 500 and a day start of 300 with delta -200 give
/// 300 and 100, and a delta of -400 gives a day start of 0. The game is then saved, and any failure
/// restores the ledger and both balances before rethrowing.
/// </summary>
internal void Commit(Func<BigNumber> change){
if(busy||!Loaded||Faulted||!NetworkServer.active||Extensions.NetworkSingleton<MoneyManager>.Instance==null||Extensions.NetworkSingleton<SaveManager>.Instance==null)throw new InvalidOperationException("The host save is unavailable.");
busy=true;
Ledger backup=State.Copy();
BigNumber balance=Extensions.NetworkSingleton<MoneyManager>.Instance.balance;
BigNumber dayStart=Extensions.NetworkSingleton<MoneyManager>.Instance.dayStartBalance;
try{
BigNumber delta=change();
if(!delta.IsZero&&!Extensions.NetworkSingleton<MoneyManager>.Instance.TryChangeBalance(delta,null,ChangeType.Other))throw new InvalidOperationException("The game rejected the money change.");
// The balance must equal exactly the old balance plus the delta, or the whole change is undone.
if(Extensions.NetworkSingleton<MoneyManager>.Instance.balance!=balance+delta)throw new InvalidOperationException("Another money mod changed this transaction. No loan was committed.");
BigNumber newDayStart=BigNumber.Clamp(dayStart+delta,BigNumber.Zero,BigNumber.MaxValue);
Extensions.NetworkSingleton<MoneyManager>.Instance.Network_dayStartBalanceM=newDayStart.Mantissa;
Extensions.NetworkSingleton<MoneyManager>.Instance.Network_dayStartBalanceE=newDayStart.Exponent;
// Cleared before saving, so only a write made during this SaveGame call counts as success.
Persistence.LastWriteSucceeded=false;
Extensions.NetworkSingleton<SaveManager>.Instance.SaveGame();
if(!Persistence.LastWriteSucceeded)throw new IOException("Could not commit the host save. Check write permissions and free disk space.");}
catch{
State=backup;
Extensions.NetworkSingleton<MoneyManager>.Instance.SetBalance(balance,null,ChangeType.Reset);
Extensions.NetworkSingleton<MoneyManager>.Instance.Network_dayStartBalanceM=dayStart.Mantissa;
Extensions.NetworkSingleton<MoneyManager>.Instance.Network_dayStartBalanceE=dayStart.Exponent;
throw;}
finally{busy=false;}}
/// <summary>
/// Returns whether a loan defaulted. For a day that has already ended, it only reports this and
/// does not settle again.
/// </summary>
internal bool EndDay(int day){
if(!NetworkServer.active||!Loaded)return false;
if(State.EndedDays.Contains(day))return State.HasDefaultedLoan;
CancelProposal(null);
try{
Commit(()=>-State.EndDay(day,Extensions.NetworkSingleton<MoneyManager>.Instance.balance));
Broadcast(State.HasDefaultedLoan?"Loan unpaid. Mark is sending the team to the losing pit.":"Day closed. Mark has collected any loans due today.");
return State.HasDefaultedLoan;}
catch(Exception exception){
// A settlement that cannot be saved disables the plugin, and the rethrow lets the caller stop the
// day transition.
Faulted=true;
Logger.LogError("Deadline could not be saved; day transition halted to protect the ledger: "+exception);
Broadcast("Mark could not save the deadline settlement. The host must fix the save error and reload the run. Check BepInEx/LogOutput.txt.");
throw;}}
internal void BeginLoanLoss(){
if(!NetworkServer.active||!Loaded||!State.HasDefaultedLoan||lossRequested||Extensions.NetworkSingleton<GameManager>.Instance==null||Extensions.NetworkSingleton<GameManager>.Instance.state==GameState.LosingPit||Transitioning(Extensions.NetworkSingleton<GameManager>.Instance))return;
lossRequested=true;
CancelProposal(null);
Broadcast("Mark's loan wasn't repaid. Everyone goes to the losing pit.");
Extensions.NetworkSingleton<GameManager>.Instance.ServerSetScene(GameState.LosingPit);}
internal void ResetLossRequest(){lossRequested=false;}
internal void CancelProposal(string notice=null){proposal=null;if(notice!=null)Broadcast(notice);}
private void Reply(NetworkConnectionToClient conn,string notice=null,Quote quote=null){
if(!peers.TryGetValue(conn,out Peer peer))return;
// Each reply is a full JSON snapshot carrying the peer's own session; a quote is included only
// when one is passed in.
conn.Send(new MarkLoanReply{Json=Codec.Write(new View{Session=peer.Session,Notice=notice,Quote=quote,Ledger=State.ViewForDay(Extensions.NetworkSingleton<GameManager>.Instance?.daysPassed??0),Proposal=proposal,BaseQuota=BaseQuota,Day=Extensions.NetworkSingleton<GameManager>.Instance?.daysPassed??0,Rules=Rules,Ready=CanBorrow,Now=NetworkTime.time,MarkOffset=Visual.Offset,MarkHeight=Visual.Height})},Channels.Reliable);}
private void Broadcast(string notice=null){
snapshotSent=true;
lastQuota=BaseQuota;
lastDay=Extensions.NetworkSingleton<GameManager>.Instance?.daysPassed??0;
lastReady=CanBorrow;
lastRun=State.RunId;
// Unauthenticated connections are skipped.
foreach(NetworkConnectionToClient conn in peers.Keys.ToList())if(conn.isAuthenticated)Reply(conn,notice,null);}
internal void Receive(View view){
// Runs on clients. Incomplete views are ignored, and a Validate exception stops the view from
// reaching the menu.
if(view==null||view.Ledger==null||view.Rules==null)return;
view.Rules.Validate();
view.Ledger.Validate();
Menu.Receive(view);}
/// <summary>
/// Resets all host and client session state so a new session starts empty and unloaded.
/// </summary>
internal void StopSession(){Menu.CloseUI();Menu.View=null;peers.Clear();proposal=null;Loaded=false;State=new Ledger();snapshotSent=false;lossRequested=false;}
private void OnDestroy(){SceneManager.sceneLoaded-=SceneLoaded;Menu?.CloseUI();harmony?.UnpatchSelf();Visual?.Dispose();}
/// <summary>
/// Session is a random id made when the Peer is created at Hello, and proposals use it to identify
/// voters.
/// </summary>
private sealed class Peer{public Quote Quote;public double QuoteExpiry;public double LastRequest;public string Session=Guid.NewGuid().ToString("N");}}
public struct MarkLoanReply:NetworkMessage{public string Json;}public struct MarkLoanRequest:NetworkMessage{public string Kind;public string Id;public string Version;public double Percent;public bool Approve;}
}
