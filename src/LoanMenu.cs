/*
 * Builds, on first open, a screen-space menu whose contents come only from the last View the host
 * sent. Receive stores each view, keeps the last notice and the current quote, opens the menu once
 * for each new vote this player can cast, and redraws if the menu is open. Refresh rebuilds the
 * texts, the slider range, which buttons show and the loan rows from that state. The buttons only
 * send requests through Wire and change nothing locally, so their effects appear when the next
 * view arrives. Opening frees the cursor after saving its state; closing restores it and marks the
 * frame so the same Escape press stays blocked.
 */
using System;using System.Collections.Generic;using TMPro;using UnityEngine;using UnityEngine.EventSystems;using UnityEngine.InputSystem;using UnityEngine.InputSystem.UI;using UnityEngine.UI;
namespace MarkLoans{
/// <summary>
/// The loan menu every player uses: a screen-space canvas built in code that shows the host's latest
/// view and sends quotes, proposals, votes and repayments to the host through Wire.
/// </summary>
internal sealed class LoanMenu:MonoBehaviour{
/// <summary>
/// Read by Refresh and by the Approve and Reject buttons; null until the host's first view arrives.
/// </summary>
internal View View;
/// <summary>
/// These exist only after Build, which is why Refresh returns early while canvas is null.
/// </summary>
private GameObject canvas;private Transform panel;private TextMeshProUGUI header,notice,percent,quoteText,voteText;private Slider slider;private Button propose,approve,reject;
private readonly List<GameObject> loanRows=new List<GameObject>();
/// <summary>
/// quote and lastNotice outlive the view that brought them, since later views may lack them;
/// shownVote is the id of the last proposal that opened the menu by itself; cursorLock and
/// cursorVisible hold the cursor as it was before opening.
/// </summary>
private Quote quote;private string lastNotice;private string shownVote;private bool open;private int closedFrame=-1;private CursorLockMode cursorLock;private bool cursorVisible;
/// <summary>
/// Holds through the frame the menu closed in, so the Escape that closed it never reaches the game's
/// escape menu.
/// </summary>
internal bool BlocksEscape=>open||closedFrame==Time.frameCount;
/// <summary>
/// True only while a proposal exists, this session is in its eligible list, and it has neither
/// approved nor rejected; this gates both the automatic open and the Approve and Reject buttons.
/// </summary>
private bool CanVote=>View?.Proposal!=null&&View.Proposal.Eligible.Contains(View.Session)&&!View.Proposal.Approved.Contains(View.Session)&&!View.Proposal.Rejected.Contains(View.Session);
internal void Receive(View view){
View=view;
// A view without a notice leaves the previous notice on screen.
if(view.Notice!=null)lastNotice=view.Notice;
// A quote arrives only in the reply to its asker; a vote, a notice or a closed day makes the shown
// one stale.
if(view.Quote!=null)quote=view.Quote;else if(view.Proposal!=null||view.Notice!=null||!view.Ready)quote=null;
// A vote this player can still cast opens the menu once, wherever the player stands.
if(CanVote&&shownVote!=view.Proposal.Id){shownVote=view.Proposal.Id;OpenUI();}
// A closed menu is not redrawn; OpenUI redraws from the stored view when it opens.
if(open)Refresh();}
internal void OpenUI(){
// Opening twice would save the already freed cursor over the game's own state, so the early return
// keeps CloseUI's restore correct.
if(open)return;
if(canvas==null)Build();
// The slider and buttons need an EventSystem to receive pointer input; one with the Input System's
// UI module is made only when the scene has none.
if(FindAnyObjectByType<EventSystem>()==null)new GameObject("Mark Loans EventSystem",typeof(EventSystem),typeof(InputSystemUIInputModule));
open=true;canvas.SetActive(true);
// Saving first lets CloseUI put back exactly what the game had, such as a locked, hidden cursor.
cursorLock=Cursor.lockState;cursorVisible=Cursor.visible;Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
Refresh();}
internal void CloseUI(){
if(!open)return;
// Recording the frame keeps BlocksEscape true for the rest of this frame after open goes false.
open=false;closedFrame=Time.frameCount;canvas.SetActive(false);
Cursor.lockState=cursorLock;Cursor.visible=cursorVisible;}
/// <summary>
/// With no keyboard present, Escape cannot close the menu and only a call to CloseUI does.
/// </summary>
private void Update(){if(open&&Keyboard.current!=null&&Keyboard.current.escapeKey.wasPressedThisFrame)CloseUI();}
private void Build(){
canvas=new GameObject("Mark Loans Menu",typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));canvas.transform.SetParent(transform,false);
// Sorting order 500 draws the menu above overlay canvases with a lower order.
Canvas surface=canvas.GetComponent<Canvas>();surface.renderMode=RenderMode.ScreenSpaceOverlay;surface.sortingOrder=500;
GameObject frame=Element("Panel",canvas.transform,new Vector2(560f,720f));frame.AddComponent<Image>().color=new Color(.07f,.09f,.11f,.95f);frame.AddComponent<VerticalLayoutGroup>().spacing=6f;panel=frame.transform;
header=Text(panel,22f);notice=Text(panel,18f);percent=Text(panel,18f);
GameObject bar=Element("Percent",panel,new Vector2(460f,24f));bar.AddComponent<Image>().color=new Color(.2f,.23f,.27f);
slider=bar.AddComponent<Slider>();
GameObject handle=Element("Handle",Element("Handle Area",bar.transform,new Vector2(440f,24f)).transform,new Vector2(20f,24f));
slider.targetGraphic=handle.AddComponent<Image>();slider.handleRect=(RectTransform)handle.transform;
// Dragging redraws at once, so the percent text follows the snapped value.
slider.onValueChanged.AddListener(value=>Refresh());
// The quote appears only when the host's reply arrives through Receive.
MakeButton(panel,"Quote",()=>Wire.Send("Quote",null,slider.value));
quoteText=Text(panel,18f);
// Sends the id of the quote on screen; Refresh hides the button while there is none.
propose=MakeButton(panel,"Propose",()=>{if(quote!=null)Wire.Send("Propose",quote.Id);});
voteText=Text(panel,18f);
// Both vote buttons read View.Proposal when clicked, and Refresh shows them only while CanVote
// holds.
approve=MakeButton(panel,"Approve",()=>Wire.Send("Vote",View.Proposal.Id,0,true));
reject=MakeButton(panel,"Reject",()=>Wire.Send("Vote",View.Proposal.Id,0,false));}
private void Refresh(){
if(canvas==null)return;
// Rows from the previous draw are destroyed and rebuilt each time, as the ledger may have changed.
foreach(GameObject row in loanRows)Destroy(row);
loanRows.Clear();
// Before any view arrives only the header changes.
if(View==null){header.text="Mark is waiting for the host's books.";return;}
LoanRules rules=View.Rules;
// Day counts from zero and is shown from one: Day 0 reads as Day 1.
header.text="MARK THE SHARK\nDay "+(View.Day+1).ToString()+", base quota "+Money(View.BaseQuota)+"\n"+(View.Ready?"Mark lends today.":"Mark is not lending today.");
notice.text=lastNotice??"";
// The slider lands only on the configured steps.
slider.minValue=(float)rules.MinPercent;slider.maxValue=(float)rules.MaxPercent;slider.SetValueWithoutNotify((float)rules.Snap(slider.value));
percent.text="Borrow "+slider.value.ToString("0.##")+"% of the base quota";
quoteText.text=quote==null?"":"Quote: "+Terms(quote);
propose.gameObject.SetActive(quote!=null);
Proposal vote=View.Proposal;
// Seconds left round up and never go below zero: a deadline 2.3 s after View.Now shows 3s, one
// already past shows 0s. Now comes from the view, so the count moves only when something redraws.
voteText.text=vote==null?"":"Team vote: "+Terms(vote.Terms)+"\nApprovals "+vote.Approved.Count.ToString()+"/"+vote.Required.ToString()+", "+Math.Max(0d,Math.Ceiling(vote.Deadline-View.Now)).ToString()+"s left";
approve.gameObject.SetActive(CanVote);reject.gameObject.SetActive(CanVote);
foreach(Loan loan in View.Ledger.Loans){
TextMeshProUGUI line=Text(panel,18f);loanRows.Add(line.gameObject);
// The due day is shown one-based, like the header.
line.text="Loan "+Money(loan.Terms.Total)+(loan.Status=="Outstanding"?" due at the end of day "+(loan.Terms.DueDay+1).ToString():": "+loan.Status);
// Each Repay button captures its own loan's id at the time the row is drawn.
string id=loan.Id;
if(loan.Status=="Outstanding")loanRows.Add(MakeButton(panel,"Repay",()=>Wire.Send("Repay",id)).gameObject);}}
private static string Money(BigNumber value)=>MoneyFormatter.FormatWithDollar(value,false);
private static string Terms(Quote terms)=>Money(terms.Principal)+" at "+terms.Rate.ToString("0.##")+"%: "+Money(terms.Interest)+" interest, "+Money(terms.Total)+" in all, due at the end of day "+(terms.DueDay+1).ToString();
private static GameObject Element(string name,Transform parent,Vector2 size){GameObject item=new GameObject(name,typeof(RectTransform));item.transform.SetParent(parent,false);((RectTransform)item.transform).sizeDelta=size;return item;}
/// <summary>
/// Each text box is three times its font size high, e.g. 54 for size 18.
/// </summary>
private static TextMeshProUGUI Text(Transform parent,float size){TextMeshProUGUI text=Element("Text",parent,new Vector2(520f,size*3f)).AddComponent<TextMeshProUGUI>();text.fontSize=size;text.alignment=TextAlignmentOptions.Center;return text;}
private static Button MakeButton(Transform parent,string label,Action click){
GameObject item=Element(label,parent,new Vector2(220f,36f));item.AddComponent<Image>().color=new Color(.85f,.65f,.2f);
// The label is a child text, which is what Host's Label reads as the button's name.
Button button=item.AddComponent<Button>();button.onClick.AddListener(()=>click());Text(item.transform,18f).text=label;return button;}}
}
