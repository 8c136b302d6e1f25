using System.IO;using System.Text;
namespace MarkLoans{
/// <summary>
/// Writes a file so that a crash or error never leaves it half written: the text goes to a temporary
/// file beside the target, is flushed to disk, then replaces the target in one rename. If anything
/// throws, the old file stays whole and the temporary file is removed.
/// </summary>
internal static class AtomicFile{
internal static void Write(string path,string contents){
string temp=path+".tmp";
try{
using(FileStream stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){byte[] bytes=new UTF8Encoding(false).GetBytes(contents);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
File.Move(temp,path,true);}
catch{try{File.Delete(temp);}catch(IOException){}throw;}}}
}
