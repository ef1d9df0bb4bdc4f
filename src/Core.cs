/*
 * Helpers here read loosely typed JSON, meaning the dictionaries and lists that
 * JavaScriptSerializer produces, as strings, numbers, flags and item lists, and fall back to
 * defaults on missing keys or wrong shapes. Api wraps the HTTP routes of a local assistant service
 * at Base, and every request ends in Bytes. Bytes serializes the body, adds the bearer Token when
 * one is set, and turns error replies into InvalidOperationException. Token and UserId are shared
 * state on the Api instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace WelveBex
{
public static class Data
    {
        /// <summary>
        /// Anything that is not a dictionary, including null and arrays, becomes a new empty
        /// dictionary, so chained lookups never throw; writes to that result are lost.
        /// </summary>
        public static Dictionary<string,object> D(object v){return v as Dictionary<string,object>??new Dictionary<string,object>();}
        /// <summary>
        /// Invariant culture keeps 1.5 as "1.5" whatever the machine locale.
        /// </summary>
        public static string S(object v){return v==null?"":Convert.ToString(v,CultureInfo.InvariantCulture);}
        public static object Get(object v,string key,object fallback=null){object x;return D(v).TryGetValue(key,out x)?x:fallback;}
        public static string Text(object v,string key,string fallback="") => S(Get(v,key,fallback));
        /// <summary>
        /// Parses the text form, so both the number 3 and the string "3" give 3; a missing key
        /// becomes "", fails to parse and returns fallback.
        /// </summary>
        public static double Num(object v,string key,double fallback=0){double n;return double.TryParse(S(Get(v,key,null)),NumberStyles.Any,CultureInfo.InvariantCulture,out n)?n:fallback;}
        /// <summary>
        /// Strings are excluded because they enumerate as chars; non-dictionary elements become
        /// empty dictionaries, so the item count is kept.
        /// </summary>
        public static List<Dictionary<string,object>> Items(object v)=> v is IEnumerable && !(v is string)?((IEnumerable)v).Cast<object>().Select(D).ToList():new List<Dictionary<string,object>>();
        /// <summary>
        /// Takes alternating key/value arguments; an odd count throws on the missing value, a
        /// non-string key throws on the cast, and a repeated key keeps the last value.
        /// </summary>
        public static Dictionary<string,object> Obj(params object[] pairs){var r=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)r[(string)pairs[i]]=pairs[i+1];return r;}
        /// <summary>
        /// The raised limit lets large boards and base64 uploads pass through this shared
        /// serializer.
        /// </summary>
        public static JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=30000000};
        /// <summary>
        /// True only when the stored value's text parses as true; missing or unparsable values give
        /// false.
        /// </summary>
        public static bool B(object v,string key){bool b;return bool.TryParse(S(Get(v,key,null)),out b)&&b;}
        public static ICollection<string> Keys(object v)=>D(v).Keys;
        /// <summary>
        /// Compares text forms, so a stored number 1 matches "1".
        /// </summary>
        public static bool Is(this Dictionary<string,object> v,string key,string value)=>Text(v,key)==value;
        /// 节点最近的一个任务；没有时为 null。
        public static Dictionary<string,object> LatestJob(object node,object jobs)=>node==null?null:Items(jobs).LastOrDefault(j=>Text(j,"nodeId")==Text(node,"id"));
        /// 两份 JSON 数据是否相同；数字按 15 位有效数字比较，本机算出的 double 与助手存回的同一个数视为相同。
        public static bool Same(object a,object b){Func<object,string> text=v=>Regex.Replace(Json.Serialize(v),@"(?<=[:,\[])-?\d+(\.\d+)?([eE][-+]?\d+)?(?=[,\]}])",m=>double.TryParse(m.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out double n)?n.ToString("G15",CultureInfo.InvariantCulture):m.Value);return text(a)==text(b);}
    }
public class Api
    {
        /// <summary>
        /// An empty Token means requests go out without an Authorization header.
        /// </summary>
        public string Base="http://127.0.0.1:3219",Token="",UserId="";
        /// <summary>
        /// The reply must be UTF-8 JSON; the result is whatever shape the serializer builds, so
        /// callers wrap it with Data.D.
        /// </summary>
        public async Task<object> Call(string route,string method="GET",object value=null){
            byte[] data=await Bytes(route,method,value);
            return Data.Json.DeserializeObject(Encoding.UTF8.GetString(data));
        }
        /// <summary>
        /// Prefixes "/api/" and POSTs; a reply that is not a JSON object yields an empty
        /// dictionary.
        /// </summary>
        public async Task<Dictionary<string,object>> Call(string route,object value)=>Data.D(await Call("/api/"+route,"POST",value));
        /// <summary>
        /// With no pairs this still sends "{}" as a JSON body.
        /// </summary>
        async Task<Dictionary<string,object>> Post(string route,params object[] pairs)=>Data.D(await Call(route,"POST",Data.Obj(pairs)));
        public async Task<Dictionary<string,object>> State()=>Data.D(await Call("/api/state"));
        /// <summary>
        /// The id is URL-escaped so any characters survive the query string.
        /// </summary>
        public async Task<Dictionary<string,object>> Board(string id)=>Data.D(await Call("/api/board?canvasId="+Uri.EscapeDataString(id)));
        /// 自动保存：节点、连线和画布的视图（board 的 view）。
        public Task Save(string id,List<Dictionary<string,object>> nodes,List<Dictionary<string,object>> edges,Dictionary<string,object> board)=>Call("/api/board","PUT",Data.Obj("canvasId",id,"board",Data.Obj("nodes",nodes,"edges",edges,"view",Data.Get(board,"view"))));
        public Task<Dictionary<string,object>> CreateBoard()=>Post("/api/canvases");
        public Task<Dictionary<string,object>> Sync(string id)=>Post("/api/sync","canvasId",id);
        public Task<Dictionary<string,object>> RefreshAccountPages()=>Post("/api/account-pages/refresh");
        public async Task<Dictionary<string,object>> CheckAppUpdate()=>Data.D(await Call("/api/app-update"));
        /// 启动已下载并校验过的安装包，随后由调用方退出程序。
        public void InstallDownloadedUpdate(string file)=>System.Diagnostics.Process.Start(file);
        static readonly Dictionary<string,string> Mime=new Dictionary<string,string>{{".jpg","image/jpeg"},{".jpeg","image/jpeg"},{".png","image/png"},{".webp","image/webp"},{".gif","image/gif"},{".bmp","image/bmp"},{".mp4","video/mp4"},{".m4v","video/mp4"},{".mov","video/quicktime"},{".webm","video/webm"},{".mpeg","video/mpeg"},{".mpg","video/mpeg"},{".3gp","video/3gpp"}};
        /// <summary>
        /// Returns the MIME type's first part, for example "clip.MOV" to ".mov" to
        /// "video/quicktime" to "video"; unknown extensions give "file".
        /// </summary>
        public static string PathKind(string file){string mime;return Mime.TryGetValue(Path.GetExtension(file).ToLowerInvariant(),out mime)?mime.Remove(mime.IndexOf('/')):"file";}
        /// 以 data URL 上传本地图片或视频，服务端存为素材并返回该素材。
        public Task<Dictionary<string,object>> Upload(string canvasId,string file){string mime;if(!Mime.TryGetValue(Path.GetExtension(file).ToLowerInvariant(),out mime))throw new InvalidOperationException("不支持的素材格式");return Post("/api/upload","canvasId",canvasId,"name",Path.GetFileNameWithoutExtension(file),"data","data:"+mime+";base64,"+Convert.ToBase64String(File.ReadAllBytes(file)));}
        public Task<Dictionary<string,object>> AddAccount()=>Post("/api/accounts");
        public Task<Dictionary<string,object>> SwitchAccount(string id)=>Post("/api/account-select","id",id);
        public Task<Dictionary<string,object>> OpenAccount(string id)=>Post("/api/login","id",id);
        /// <summary>
        /// The flag is inverted, so hide=true sends show=false.
        /// </summary>
        public Task<Dictionary<string,object>> HideAccount(string id,bool hide)=>Post("/api/browser-view","id",id,"show",!hide);
        /// <summary>
        /// DELETE carries its id in a JSON body rather than the URL.
        /// </summary>
        public async Task<Dictionary<string,object>> RemoveAccount(string id)=>Data.D(await Call("/api/account","DELETE",Data.Obj("id",id)));
        public Task<Dictionary<string,object>> CancelTask(string id)=>Post("/api/cancel","id",id);
        public Task<Dictionary<string,object>> RestoreTask(string id)=>Post("/api/restore-job","id",id);
        public Task<Dictionary<string,object>> ResumeTask(string id,string stage)=>Post("/api/resume","id",id,"stage",stage);
        public Task<Dictionary<string,object>> ResolveTask(string id)=>Post("/api/resolve-video","id",id);
        /// 退出平台账号：服务端注销令牌，本地清空。
        public void Close(){if(Token!="")try{Bytes("/auth/logout","POST",Data.Obj()).Wait(5000);}catch(AggregateException){}Token="";UserId="";}
        /// <summary>
        /// The synchronous HttpWebRequest runs on the thread pool; Token is read when the task
        /// runs, not when Bytes is called.
        /// </summary>
        public Task<byte[]> Bytes(string route,string method="GET",object value=null)=>Task.Run(()=>{   var r=(HttpWebRequest)WebRequest.Create(Base+route);r.Method=method;
            // 本地助手通常与流程在同一台机器上运行；此处绕开系统代理，
            // 避免局域网代理把 127.0.0.1 请求转发到流程所在机器。
            if(new Uri(Base).IsLoopback)r.Proxy=null;
            // Both the response wait and stream reads time out after 60 seconds.
            r.Timeout=60000;r.ReadWriteTimeout=60000;
            if(Token!="")r.Headers["Authorization"]="Bearer "+Token;
            // A body is written only when value is non-null, so plain GETs send none.
            if(value!=null){var b=Encoding.UTF8.GetBytes(Data.Json.Serialize(value));r.ContentType="application/json";using(var s=r.GetRequestStream())s.Write(b,0,b.Length);}
            // The whole reply is buffered in memory. On an HTTP error, the server's "error" field
            // becomes the exception message, with a default if it is absent. A body that is not
            // JSON gives a fixed connection-failure message, and no response at all means the
            // assistant could not be reached.
            try{using(var res=r.GetResponse())using(var s=res.GetResponseStream())using(var m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}
            catch(WebException ex){if(ex.Response!=null) using(var res=ex.Response)using(var rd=new StreamReader(res.GetResponseStream())){string body=rd.ReadToEnd();try{throw new InvalidOperationException(Data.Text(Data.Json.DeserializeObject(body),"error","连接失败"));}catch(ArgumentException){throw new InvalidOperationException("服务连接失败");}}throw new InvalidOperationException("无法连接服务，请确认本地助手已启动");}
        });
    }
}
