// Test helpers that drive the stand-ins in stubs/: the update server on a free loopback port, its release publisher,
// the installer and the signing key. Every test that uses them shares one server, since cert-sync trusts one certificate.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[CollectionDefinition("stubs")] public class StubsCollection:ICollectionFixture<Stubs>{}
public class Stubs:IDisposable{
 public static string Top=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../..")),Server=Quote(Top+"/stubs/update-server.py");
 public string Dir=Path.Combine(Path.GetTempPath(),"cylarel-tests-"+Guid.NewGuid().ToString("N"));public int Port;Process server;
 public Stubs(){Directory.CreateDirectory(Dir);var l=new TcpListener(IPAddress.Loopback,0);l.Start();Port=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();server=Start("python3",Server+" serve "+Quote(Dir)+" "+Port+" "+Quote(Dir));
  for(int i=0;;i++){try{new TcpClient("127.0.0.1",Port).Close();return;}catch(SocketException){if(i>150)throw;Thread.Sleep(200);}}}
 public void Dispose(){server.Kill();server.WaitForExit();Directory.Delete(Dir,true);}
 public static string Quote(string s){return "\""+s+"\"";}
 public static Process Start(string file,string args){return Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false});}
 public static void Run(string file,string args){var p=Start(file,args);p.WaitForExit();Assert.Equal(0,p.ExitCode);}
 public static byte[] Sign(byte[] data){var f=Path.GetTempFileName();File.WriteAllBytes(f,data);Run("openssl","dgst -sha256 -sign "+Quote(Top+"/stubs/signing-key.pem")+" -out "+f+".sig "+f);return File.ReadAllBytes(f+".sig");}
 string New(string kind){return Path.Combine(Dir,kind+"-"+Guid.NewGuid().ToString("N"));}
 /// <summary>Client files of a release: the executable and data/map.bin holding map.</summary>
 public string Files(string map){var d=New("files");Directory.CreateDirectory(d+"/data");File.WriteAllText(d+"/CYLAREL OT SERVER.exe","cliente");File.WriteAllText(d+"/data/map.bin",map);return d;}
 /// <summary>Publishes files as a release in a new channel folder that the server serves.</summary>
 public string Publish(string files,int sequence,string expires="2099-01-01T00:00:00Z"){var c=New("channel");Run("python3",Server+" publish "+Quote(files)+" "+Quote(c)+" "+sequence+" 1.0."+sequence+" "+expires);return c;}
 public Uri Origin(string channel){return new Uri("https://localhost:"+Port+"/"+Path.GetFileName(channel)+"/");}
 /// <summary>Lays an installed copy of a published release with the installer stand-in and returns its root.</summary>
 public string Install(string channel,string files){var r=New("root");Run(Top+"/stubs/install",Quote(channel)+" "+Quote(files)+" "+Quote(r));return r;}
}
