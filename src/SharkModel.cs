/*
 * Builds a static shark model under a parent transform from JSON files in a directory. model.json
 * lists materials and renderers, and each renderer names its own mesh file holding already-posed
 * vertices, normals, optional UVs and per-submesh triangles. Materials are built first, and
 * renderers refer to them by index. A wrong format, a missing shader or an unreadable texture
 * throws an exception.
 */
using System;using System.IO;using System.Linq;using UnityEngine;
namespace MarkLoans{
internal static class SharkModel{
private static Vector3 ToVector3(float[] values)=>new Vector3(values[0],values[1],values[2]);
internal static GameObject Load(string directory,Transform parent){
Model model=Codec.Read<Model>(File.ReadAllText(Path.Combine(directory,"model.json")));
// Only format 2 is accepted.
if(model.format!=2)throw new InvalidDataException("Install the updated shark folder supplied with Mark Loans 1.0.2.");
GameObject root=new GameObject("Mark original shark pose");
root.transform.SetParent(parent,false);
Material[] materials=model.materials.Select(data=>{
// Tries the named shader, then URP Lit, then Standard, so the model renders under either pipeline.
Shader shader=Shader.Find(data.shader)??Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard");
if(shader==null)throw new InvalidOperationException("No compatible game shader is loaded.");
Material material=new Material(shader){name="Mark "+data.name};
Color color=new Color(data.color[0],data.color[1],data.color[2],data.color[3]);
// Sets both colour properties because the chosen shader may use either name.
if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",color);
if(material.HasProperty("_Color"))material.SetColor("_Color",color);
if(!string.IsNullOrEmpty(data.texture)){
// A 2x2 placeholder with mipmaps; LoadImage resizes it to the file's dimensions.
Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,true);
if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(directory,data.texture))))throw new InvalidDataException("Cannot load loan shark texture.");
texture.wrapMode=TextureWrapMode.Repeat;
if(material.HasProperty("_BaseMap"))material.SetTexture("_BaseMap",texture);
if(material.HasProperty("_MainTex"))material.SetTexture("_MainTex",texture);}
return material;}).ToArray();
foreach(RendererData rendererData in model.renderers){
MeshData meshData=Codec.Read<MeshData>(File.ReadAllText(Path.Combine(directory,rendererData.mesh)));
Mesh mesh=new Mesh{name="Mark original shark mesh",vertices=meshData.posedVertices.Select(ToVector3).ToArray()};
mesh.normals=meshData.posedNormals.Select(ToVector3).ToArray();
if(meshData.uv!=null)mesh.uv=meshData.uv.Select(uv=>new Vector2(uv[0],uv[1])).ToArray();
// One submesh per triangle array, so submesh i is drawn with the renderer's i-th material.
mesh.subMeshCount=meshData.triangles.Length;
for(int i=0;i<meshData.triangles.Length;i++)mesh.SetTriangles(meshData.triangles[i],i);
mesh.RecalculateBounds();
GameObject child=new GameObject(rendererData.mesh,typeof(MeshFilter),typeof(MeshRenderer));
child.transform.SetParent(root.transform,false);
child.GetComponent<MeshFilter>().sharedMesh=mesh;
// Material ids index into model.materials in file order, and an out-of-range id throws.
child.GetComponent<MeshRenderer>().sharedMaterials=rendererData.materials.Select(id=>materials[id]).ToArray();}
return root;}
private sealed class RendererData{public long node;public long rootBone;public string mesh;public int[] materials;public long[] bones;}
private sealed class MaterialData{public string name;public string texture;public string shader;public float[] color;}
private sealed class Model{public int format;public RendererData[] renderers;public MaterialData[] materials;}
private sealed class MeshData{public float[][] posedVertices;public float[][] posedNormals;public float[][] uv;public int[][] triangles;}}
}
