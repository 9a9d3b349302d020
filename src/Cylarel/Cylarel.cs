/*
 * Installs and checks signed client releases. Read verifies an RSA signature over the manifest
 * bytes before parsing them, then validates every entry, while Safe maps each relative path under
 * a root and refuses any path that escapes the root or passes through a link. Update reads the
 * active State from current.json and fetches the remote manifest. It fills a new release folder by
 * copying matching files and downloading the rest by hash, verifies that folder, and only then
 * rewrites current.json through Atomic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Cylarel {
 public class Entry{public string path;public long size;public string sha256;}
 public class Manifest{public int schema=1;public string product="cylarel-windows";public long sequence;public string version;public string expires;public string executable="CYLAREL OT SERVER.exe";public Entry[] files;}
 /// <summary>
 /// Contents of current.json; originalLayout makes ClientPath use the install root instead of
 /// releases/&lt;release&gt;/client.
 /// </summary>
 public class State{public string release;public long sequence;public bool originalLayout;}
 public class SecurityFailure:Exception{public SecurityFailure(string s):base(s){}}
 public static class Core{
  public static JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=8388608};
  public static string Hash(string file){using(var f=File.OpenRead(file))using(var h=SHA256.Create())return Hex(h.ComputeHash(f));}
  public static string Hex(byte[] b){return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
  public static RSACryptoServiceProvider Rsa(string xml){var r=new RSACryptoServiceProvider(3072,new CspParameters(24));r.PersistKeyInCsp=false;r.FromXmlString(xml);return r;}
  public static string PublicKey{get{using(var s=typeof(Core).Assembly.GetManifestResourceStream("public-key.xml"))using(var r=new StreamReader(s))return r.ReadToEnd();}}
  /// <summary>
  /// Accepts only forward-slash relative paths of at most 200 characters and returns the absolute
  /// path under root. Each segment must be a plain Windows file name, so "data/../x", "a//b" and
  /// "logs/con.txt" all throw.
  /// </summary>
  public static string Safe(string root,string path){
   if(string.IsNullOrEmpty(path)||path.Length>200||path.Contains("\\")||path.StartsWith("/")||path.Contains(":"))throw new SecurityFailure("Caminho recusado: "+path);
   foreach(var p in path.Split('/'))if(p=="."||p==".."||p.Length==0||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(p,@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\.)",RegexOptions.IgnoreCase))throw new SecurityFailure("Nome de arquivo recusado.");
   string full=Path.GetFullPath(Path.Combine(root,path.Replace('/',Path.DirectorySeparatorChar))),rootPrefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   // The trailing separator on rootPrefix stops a sibling folder such as C:\Game2 from passing as
   // inside C:\Game.
   if(!full.StartsWith(rootPrefix,StringComparison.OrdinalIgnoreCase))throw new SecurityFailure("Caminho fora da instalacao.");
   // Walks from the result up through every parent folder and throws if any existing one is a
   // junction or symbolic link that could redirect the write.
   var cur=full;while(cur!=null){if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new SecurityFailure("Links de arquivos/pastas nao sao permitidos.");cur=Path.GetDirectoryName(cur);}
   return full;
  }
  /// <summary>
  /// fresh is false for manifests already stored on disk, so an installed release still loads after
  /// its expiry date. Newly fetched or adopted manifests must be unexpired.
  /// </summary>
  public static Manifest Read(byte[] data,byte[] signature,bool fresh){
   using(var rsa=Rsa(PublicKey))if(!rsa.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),signature))throw new SecurityFailure("Assinatura da atualizacao invalida.");
   var m=Json.Deserialize<Manifest>(Encoding.UTF8.GetString(data));DateTime x;
   if(m==null||m.schema!=1||m.product!="cylarel-windows"||m.sequence<1||string.IsNullOrEmpty(m.version)||!DateTime.TryParse(m.expires,null,DateTimeStyles.RoundtripKind,out x)||(fresh&&x.ToUniversalTime()<DateTime.UtcNow))throw new SecurityFailure("Manifesto invalido ou expirado.");
   if(m.files==null||m.files.Length==0||m.files.Length>20000)throw new SecurityFailure("Lista de arquivos invalida.");
   // Path shape is checked here against the temp folder, and the real root is applied later by
   // Safe. Duplicates are compared case-insensitively, as Windows compares names.
   var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var f in m.files){Safe(Path.GetTempPath(),f.path);if(!paths.Add(f.path)||f.size<0||f.size>1073741824||!Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$"))throw new SecurityFailure("Entrada invalida.");total+=f.size;}
   if(total>8589934592||!paths.Contains(m.executable))throw new SecurityFailure("Pacote invalido.");
   // With "data" and "data/map.bin" both listed, building the prefix "data" from the second entry
   // finds it in the set and throws, since one name cannot be both a file and a folder.
   foreach(var p in paths){var parts=p.Split('/');var cur="";for(int i=0;i<parts.Length-1;i++){cur+=(i==0?"":"/")+parts[i];if(paths.Contains(cur))throw new SecurityFailure("Conflito entre arquivo e pasta.");}}
   return m;
  }
  public static bool Matches(string file,Entry e){return File.Exists(file)&&new FileInfo(file).Length==e.size&&Hash(file)==e.sha256;}
  /// <summary>
  /// Progress counts files, not bytes: with 3 files it reports 33, 66 and 100.
  /// </summary>
  public static void Verify(string client,Manifest m,Action<string,int> progress){int n=0;foreach(var e in m.files){if(progress!=null)progress("Verificando "+e.path,++n*100/m.files.Length);if(!Matches(Safe(client,e.path),e))throw new SecurityFailure("Arquivo local corrompido: "+e.path);}}
  /// <summary>
  /// The new content is flushed to disk under a unique sibling name and then swapped in, so readers
  /// see either the old file or the new one, never a partial file. File.Replace keeps the old file
  /// under a .previous- name.
  /// </summary>
  public static void Atomic(string path,byte[] bytes){string tmp=path+".new-"+Guid.NewGuid().ToString("N");using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(path))File.Replace(tmp,path,path+".previous-"+Guid.NewGuid().ToString("N"));else File.Move(tmp,path);}
  public static State LoadState(string root){var s=Json.Deserialize<State>(File.ReadAllText(Path.Combine(root,"current.json")));if(s==null||!Regex.IsMatch(s.release??"","^[a-zA-Z0-9-]{1,100}$")||s.sequence<1)throw new SecurityFailure("Estado local invalido.");Safe(root,"releases/"+s.release+"/client");return s;}
  /// <summary>
  /// For the original layout, the dummy name makes Safe check the root folder and its parents for
  /// links, and the client is the install folder itself.
  /// </summary>
  public static string ClientPath(string root,State state){if(state.release=="original"||state.originalLayout){Safe(root,".cylarel-path-check");return Path.GetFullPath(root);}return Safe(root,"releases/"+state.release+"/client");}
  public static Manifest Cached(string root,State s){string manifestPath=Safe(root,"releases/"+s.release+"/manifest.json");var m=Read(File.ReadAllBytes(manifestPath),File.ReadAllBytes(manifestPath+".sig"),false);if(m.sequence!=s.sequence)throw new SecurityFailure("Estado e versao nao coincidem.");return m;}
  /// <summary>
  /// Registers files already in the install root as a new release. The signed manifest in the
  /// release folder must have a higher sequence than the current one, and every listed file in root
  /// must match it. The manifest is then stored under releases/local-..., and current.json is
  /// switched with originalLayout set.
  /// </summary>
  public static void AdoptLocal(string root,string release){
   // The lock file is opened with no sharing, so if another process holds it this call throws
   // IOException.
   using(var lockFile=new FileStream(Path.Combine(root,"cylarel.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){lockFile.Lock(0,1);
    var current=LoadState(root);
    var manifestBytes=File.ReadAllBytes(Path.Combine(release,"manifest.json"));
    var signatureBytes=File.ReadAllBytes(Path.Combine(release,"manifest.json.sig"));
    var m=Read(manifestBytes,signatureBytes,true);if(m.sequence<=current.sequence)throw new SecurityFailure("Adocao local exige uma sequencia maior.");
    Verify(root,m,null);
    var name="local-"+m.sequence+"-"+Guid.NewGuid().ToString("N");
    var manifestPath=Safe(root,"releases/"+name+"/manifest.json");Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));File.WriteAllBytes(manifestPath,manifestBytes);File.WriteAllBytes(manifestPath+".sig",signatureBytes);
    Atomic(Path.Combine(root,"current.json"),Encoding.UTF8.GetBytes(Json.Serialize(new State{release=name,sequence=m.sequence,originalLayout=true})));
   }
  }
  public static HttpWebRequest Request(Uri uri){if(uri.Scheme!="https")throw new SecurityFailure("Apenas HTTPS e permitido.");ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var r=(HttpWebRequest)WebRequest.Create(uri);r.AllowAutoRedirect=false;r.Timeout=12000;r.ReadWriteTimeout=15000;r.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);return r;}
  public static byte[] Fetch(Uri uri,int limit){using(var res=(HttpWebResponse)Request(uri).GetResponse()){if(res.StatusCode!=HttpStatusCode.OK)throw new SecurityFailure("Resposta HTTP recusada.");using(var input=res.GetResponseStream())using(var buffer=new MemoryStream()){var b=new byte[32768];int n;while((n=input.Read(b,0,b.Length))>0){if(buffer.Length+n>limit)throw new SecurityFailure("Resposta excede limite.");buffer.Write(b,0,n);}return buffer.ToArray();}}}
  /// <summary>
  /// A missing Content-Length shows as -1 and passes the first check, but the running byte count
  /// and the final hash still bound the file. CreateNew fails rather than overwrite an existing
  /// temp name.
  /// </summary>
  public static void Download(Uri uri,string file,Entry e,Action<long> progress){using(var res=(HttpWebResponse)Request(uri).GetResponse()){if(res.StatusCode!=HttpStatusCode.OK||(res.ContentLength>=0&&res.ContentLength!=e.size))throw new SecurityFailure("Tamanho do download invalido.");using(var input=res.GetResponseStream())using(var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=new byte[65536];long total=0;int n;while((n=input.Read(b,0,b.Length))>0){total+=n;if(total>e.size)throw new SecurityFailure("Download excede limite.");output.Write(b,0,n);if(progress!=null)progress(n);}output.Flush(true);}}if(!Matches(file,e))throw new SecurityFailure("SHA-256 do download invalido: "+e.path);}
  public static State Update(string root,Uri origin,Action<string,int> progress,Action<string> log){
   var cur=LoadState(root);var cached=Cached(root,cur);var rootManifest=Fetch(new Uri(origin,"manifest.json"),8388608);var sig=Fetch(new Uri(origin,"manifest.json.sig"),1024);var m=Read(rootManifest,sig,true);if(m.sequence<cur.sequence)throw new SecurityFailure("Downgrade recusado.");
   string oldDir=ClientPath(root,cur);
   // An equal sequence must carry content byte-identical to the stored manifest. If every active
   // file also matches, nothing is rebuilt and the current state is returned.
   if(m.sequence==cur.sequence){if(!Enumerable.SequenceEqual(rootManifest,File.ReadAllBytes(Safe(root,"releases/"+cur.release+"/manifest.json"))))throw new SecurityFailure("Uma sequencia nao pode mudar de conteudo.");if(m.files.All(e=>Matches(Safe(oldDir,e.path),e))){log("Sem alteracoes; download de arquivos: 0");return cur;}}
   string name="v"+m.sequence+"-"+Guid.NewGuid().ToString("N");string client=Safe(root,"releases/"+name+"/client");Directory.CreateDirectory(client);
   // total counts only the bytes to download, so reused files add nothing to the percentage.
   var needed=m.files.Where(e=>!Matches(Safe(oldDir,e.path),e)).ToArray();long total=needed.Sum(e=>e.size),done=0;int downloaded=0;
   foreach(var e in m.files){string path=Safe(client,e.path);Directory.CreateDirectory(Path.GetDirectoryName(path));if(Matches(Safe(oldDir,e.path),e)){File.Copy(Safe(oldDir,e.path),path);continue;}
    progress("Baixando "+e.path,total==0?100:(int)(done*100/total));
    // Up to three attempts, each to a new temp name. Only WebException and IOException trigger a
    // retry, while a size or hash SecurityFailure propagates at once. With total 300, done 100 and
    // 50 bytes into this attempt, progress is 150*100/300 = 50.
    Exception last=null;for(int attempt=0;attempt<3;attempt++){var temp=path+".download-"+Guid.NewGuid().ToString("N");long attemptBytes=0;try{Download(new Uri(origin,"blobs/"+e.sha256),temp,e,n=>{attemptBytes+=n;progress("Baixando "+e.path,total==0?100:(int)Math.Min(100,(done+attemptBytes)*100/total));});File.Move(temp,path);last=null;break;}catch(WebException ex){last=ex;}catch(IOException ex){last=ex;}}
    if(last!=null)throw last;
    done+=e.size;downloaded++;
   }
   Verify(client,m,progress);
   string manifestDir=Path.GetDirectoryName(client);File.WriteAllBytes(Path.Combine(manifestDir,"manifest.json"),rootManifest);File.WriteAllBytes(Path.Combine(manifestDir,"manifest.json.sig"),sig);
   // current.json is rewritten last, so a failure at any earlier step leaves the previous release
   // active.
   var next=new State{release=name,sequence=m.sequence};Atomic(Path.Combine(root,"current.json"),Encoding.UTF8.GetBytes(Json.Serialize(next)));
   log("Ativada "+m.version+"; arquivos baixados: "+downloaded+"; bytes uteis: "+total);return next;
  }
 }
}
