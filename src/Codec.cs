/*
 * Converts values to and from JSON with one shared settings object. The settings cap nesting at 24
 * levels and never write or honor embedded type names. BigNumber goes through a nested converter
 * that stores it as an object with mantissa "m" and exponent "e".
 */
using System; using System.Collections.Generic; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace MarkLoans
{public static class Codec
{static readonly JsonSerializerSettings Settings=new JsonSerializerSettings{Converters=new List<JsonConverter>{new NumberConverter()},MaxDepth=24,TypeNameHandling=TypeNameHandling.None};
public static string Write(object value){return JsonConvert.SerializeObject(value,Settings);}
public static T Read<T>(string json){return JsonConvert.DeserializeObject<T>(json,Settings);}
sealed class NumberConverter:JsonConverter
{public override bool CanConvert(Type t){return t==typeof(BigNumber);}
public override void WriteJson(JsonWriter w,object value,JsonSerializer s){var n=(BigNumber)value;w.WriteStartObject();w.WritePropertyName("m");w.WriteValue(n.Mantissa);w.WritePropertyName("e");w.WriteValue(n.Exponent);w.WriteEndObject();}
/// <summary>
/// Rejects a NaN or infinite mantissa, or an exponent beyond plus or minus one billion, before
/// building the BigNumber.
/// </summary>
public override object ReadJson(JsonReader r,Type t,object existing,JsonSerializer s)
{var o=JObject.Load(r);double m=o.Value<double>("m");long e=o.Value<long>("e");if(double.IsNaN(m)||double.IsInfinity(m)||e<-1000000000||e>1000000000)throw new JsonSerializationException("Invalid money value.");return new BigNumber(m,e);}}}}
