using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace WelveBex
{
public static class Data
    {
        public static Dictionary<string,object> D(object v){return v as Dictionary<string,object>??new Dictionary<string,object>();}
        public static string S(object v){return v==null?"":Convert.ToString(v,CultureInfo.InvariantCulture);}
        public static object Get(object v,string key,object fallback=null){object x;return D(v).TryGetValue(key,out x)?x:fallback;}
        public static string Text(object v,string key,string fallback="") => S(Get(v,key,fallback));
        public static double Num(object v,string key,double fallback=0){double n;return double.TryParse(S(Get(v,key,null)),NumberStyles.Any,CultureInfo.InvariantCulture,out n)?n:fallback;}
        public static List<Dictionary<string,object>> Items(object v)=> v is IEnumerable && !(v is string)?((IEnumerable)v).Cast<object>().Select(D).ToList():new List<Dictionary<string,object>>();
        public static Dictionary<string,object> Obj(params object[] pairs){var r=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)r[(string)pairs[i]]=pairs[i+1];return r;}
        public static JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=30000000};
    }
public class Api
    {
        public string Base="http://127.0.0.1:3219",Token="",UserId="";
        public async Task<object> Call(string route,string method="GET",object value=null){
            byte[] data=await Bytes(route,method,value);
            return Data.Json.DeserializeObject(Encoding.UTF8.GetString(data));
        }
        public Task<byte[]> Bytes(string route,string method="GET",object value=null)=>Task.Run(()=>{   var r=(HttpWebRequest)WebRequest.Create(Base+route);r.Method=method;
            // 本地助手通常与流程在同一台机器上运行；此处绕开系统代理，
            // 避免局域网代理把 127.0.0.1 请求转发到流程所在机器。
            if(new Uri(Base).IsLoopback)r.Proxy=null;
            r.Timeout=60000;r.ReadWriteTimeout=60000;
            if(Token!="")r.Headers["Authorization"]="Bearer "+Token;
            if(value!=null){var b=Encoding.UTF8.GetBytes(Data.Json.Serialize(value));r.ContentType="application/json";using(var s=r.GetRequestStream())s.Write(b,0,b.Length);}
            try{using(var res=r.GetResponse())using(var s=res.GetResponseStream())using(var m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}
            catch(WebException ex){if(ex.Response!=null) using(var res=ex.Response)using(var rd=new StreamReader(res.GetResponseStream())){string body=rd.ReadToEnd();try{throw new InvalidOperationException(Data.Text(Data.Json.DeserializeObject(body),"error","连接失败"));}catch(ArgumentException){throw new InvalidOperationException("服务连接失败");}}throw new InvalidOperationException("无法连接服务，请确认本地助手已启动");}
        });
    }
}
