/*
 * Defines Mirror serializers for the loan request and reply and installs their handlers. The
 * server hands requests to Plugin.Request. The client decodes the reply JSON into a View and logs
 * bad replies instead of throwing.
 */
using System; using Mirror;
namespace MarkLoans
{static class Wire
{internal static void Init()
{Writer<MarkLoanRequest>.write=(w,m)=>{w.WriteString(m.Kind);w.WriteString(m.Id);w.WriteString(m.Version);w.WriteDouble(m.Percent);w.WriteBool(m.Approve);};
// Fields must be read in exactly the order the writer emits them.
Reader<MarkLoanRequest>.read=r=>new MarkLoanRequest{Kind=r.ReadString(),Id=r.ReadString(),Version=r.ReadString(),Percent=r.ReadDouble(),Approve=r.ReadBool()};
Writer<MarkLoanReply>.write=(w,m)=>w.WriteString(m.Json);
Reader<MarkLoanReply>.read=r=>new MarkLoanReply{Json=r.ReadString()};}
internal static void RegisterServer(){NetworkServer.ReplaceHandler<MarkLoanRequest>(Plugin.Instance.Request,true);}
internal static void RegisterClient(){NetworkClient.ReplaceHandler<MarkLoanReply>(static m=>{try{Plugin.Instance.Receive(Codec.Read<View>(m.Json));}catch(Exception e){Plugin.Instance.Logger.LogError("Invalid Mark Loans host reply: "+e.Message);}},true);}
/// <summary>
/// Drops the request silently when there is no connection.
/// </summary>
internal static void Send(string kind,string id=null,double percent=0,bool approve=false){if(NetworkClient.isConnected)NetworkClient.Send(new MarkLoanRequest{Kind=kind,Id=id,Percent=percent,Approve=approve,Version=Plugin.Version},Channels.Reliable);}}}
