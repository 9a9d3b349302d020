/*
 * Exercises Cylarel's Core: path mapping through Safe, manifest checks through Read with
 * signatures made by Stubs.Sign, and the update, verify and local-adoption flows against the
 * shared stub server. UpdateTests take the one Stubs fixture of the "stubs" collection and build
 * their own file sets, channels and install roots in each test. Refused updates must leave
 * current.json as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Cylarel;
using Xunit;

public class SafeTests{
 [Fact] public void MapsNestedPathUnderRoot(){Assert.Equal(Path.Combine("/tmp/x","data","map.bin"),Core.Safe("/tmp/x","data/map.bin"));}
 /// <summary>
 /// Each path here (a parent segment, an empty segment, a backslash, an absolute path, a
 /// drive-style colon and logs/con.txt) must make Safe throw SecurityFailure.
 /// </summary>
 [Theory][InlineData("data/../x")][InlineData("a//b")][InlineData("logs/con.txt")][InlineData("a\\b")][InlineData("/etc/passwd")][InlineData("c:x")]
 public void RefusesUnsafePaths(string path){Assert.Throws<SecurityFailure>(()=>Core.Safe("/tmp/x",path));}
 /// <summary>
 /// The path text is acceptable, but data is made a symbolic link to /tmp under a fresh root, so
 /// the refusal comes from the link check.
 /// </summary>
 [Fact] public void RefusesPathThroughLink(){var root=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);Stubs.Run("ln","-s /tmp "+root+"/data");
  Assert.Equal("Links de arquivos/pastas nao sao permitidos.",Assert.Throws<SecurityFailure>(()=>Core.Safe(root,"data/map.bin")).Message);}
}

public class ReadTests{
 /// <summary>
 /// Builds unsigned manifest bytes with sequence 1 and version 1.0.1, giving every entry size 1 and
 /// a hash of 64 'a' characters. Only the expiry and the path list vary.
 /// </summary>
 static byte[] Json(string expires,params string[] paths){return Encoding.UTF8.GetBytes(Core.Json.Serialize(new Manifest{sequence=1,version="1.0.1",expires=expires,files=paths.Select(p=>new Entry{path=p,size=1,sha256=new string('a',64)}).ToArray()}));}
 [Fact] public void AcceptsSignedManifestAndRefusesChangedByte(){var b=Json("2099-01-01T00:00:00Z","CYLAREL OT SERVER.exe","data/map.bin");var s=Stubs.Sign(b);Assert.Equal(2,Core.Read(b,s,true).files.Length);
  // Flipping the low bit of the second-to-last byte changes the signed content while keeping the
  // old signature s, so the signature check must fail.
  b[b.Length-2]^=1;Assert.Equal("Assinatura da atualizacao invalida.",Assert.Throws<SecurityFailure>(()=>Core.Read(b,s,true)).Message);}
 /// <summary>
 /// The same expired manifest passes when Read's third argument is false and is refused when it is
 /// true.
 /// </summary>
 [Fact] public void ExpiredManifestRefusedOnlyWhenFresh(){var b=Json("2020-01-01T00:00:00Z","CYLAREL OT SERVER.exe");var s=Stubs.Sign(b);Core.Read(b,s,false);
  Assert.Equal("Manifesto invalido ou expirado.",Assert.Throws<SecurityFailure>(()=>Core.Read(b,s,true)).Message);}
 /// <summary>
 /// Cases in order: two paths differing only in case, a file named like a folder that holds another
 /// entry, a list without the client executable, and a parent segment.
 /// </summary>
 [Theory][InlineData("Entrada invalida.","CYLAREL OT SERVER.exe","map.bin","MAP.BIN")][InlineData("Conflito entre arquivo e pasta.","CYLAREL OT SERVER.exe","data","data/map.bin")][InlineData("Pacote invalido.","other.exe")][InlineData("Nome de arquivo recusado.","CYLAREL OT SERVER.exe","data/../x")]
 public void RefusesBadFileLists(string message,params string[] paths){var b=Json("2099-01-01T00:00:00Z",paths);Assert.Equal(message,Assert.Throws<SecurityFailure>(()=>Core.Read(b,Stubs.Sign(b),true)).Message);}
}

[Collection("stubs")] public class UpdateTests{
 Stubs s;string log="";public UpdateTests(Stubs s){this.s=s;}
 /// <summary>
 /// Progress reports are ignored and messages are appended to log, which later assertions search.
 /// </summary>
 State Update(string root,string channel){return Core.Update(root,s.Origin(channel),(t,p)=>{},m=>log+=m);}
 void Refused(string root,string channel,string message){var before=File.ReadAllText(root+"/current.json");Assert.StartsWith(message,Assert.Throws<SecurityFailure>(()=>Update(root,channel)).Message);Assert.Equal(before,File.ReadAllText(root+"/current.json"));}
 /// <summary>
 /// Only data/map.bin differs between release 1 ("1") and release 2 ("2"), so the log must report
 /// exactly one downloaded file.
 /// </summary>
 [Fact] public void UpdateDownloadsChangedFileAndSwitchesRelease(){var f=s.Files("1");var root=s.Install(s.Publish(f,1),f);var state=Update(root,s.Publish(s.Files("2"),2));
  Assert.StartsWith("v2-",state.release);Assert.Equal(state.release,Core.LoadState(root).release);Assert.Contains("arquivos baixados: 1;",log);
  var client=Core.ClientPath(root,state);Core.Verify(client,Core.Cached(root,state),null);Assert.Equal("2",File.ReadAllText(client+"/data/map.bin"));}
 [Fact] public void SameReleaseStartsWithoutChanges(){var f=s.Files("1");var c=s.Publish(f,1);var root=s.Install(c,f);Assert.Equal("original",Update(root,c).release);Assert.Contains("Sem alteracoes",log);}
 [Fact] public void RefusesDowngradeChangedSequenceAndBadDownload(){var f=s.Files("1");var root=s.Install(s.Publish(f,2),f);
  // Sequence 1 is below the installed 2, which is a downgrade. The second publish reuses sequence
  // 2 with different content.
  Refused(root,s.Publish(f,1),"Downgrade recusado.");Refused(root,s.Publish(s.Files("2"),2),"Uma sequencia nao pode mudar de conteudo.");
  // Overwriting the blob stored under map.bin's hash makes the served bytes mismatch the manifest.
  var f3=s.Files("3");var c3=s.Publish(f3,3);File.WriteAllText(c3+"/blobs/"+Core.Hash(f3+"/data/map.bin"),"4");Refused(root,c3,"SHA-256 do download invalido: data/map.bin");}
 [Fact] public void OfflineVerifiesExpiredInstalledCopyAndRefusesCorruptedFile(){var f=s.Files("1");var root=s.Install(s.Publish(f,1,"2020-01-01T00:00:00Z"),f);
  // Nothing is expected to answer on port 1, so the update fails with WebException, and the
  // expired installed copy must still verify offline.
  Assert.Throws<WebException>(()=>Core.Update(root,new Uri("https://localhost:1/"),(t,p)=>{},m=>{}));var state=Core.LoadState(root);var client=Core.ClientPath(root,state);var manifest=Core.Cached(root,state);Core.Verify(client,manifest,null);
  File.WriteAllText(root+"/data/map.bin","2");Assert.Equal("Arquivo local corrompido: data/map.bin",Assert.Throws<SecurityFailure>(()=>Core.Verify(client,manifest,null)).Message);}
 [Fact] public void AdoptsLocalReleaseLyingInRoot(){var f=s.Files("1");var root=s.Install(s.Publish(f,1),f);var f2=s.Files("2");var c2=s.Publish(f2,2);File.Copy(f2+"/data/map.bin",root+"/data/map.bin",true);
  // The adopted release runs from the root itself rather than a separate release folder.
  Core.AdoptLocal(root,c2);var state=Core.LoadState(root);Assert.StartsWith("local-2-",state.release);Assert.Equal(Path.GetFullPath(root),Core.ClientPath(root,state));Assert.Equal(2,Core.Cached(root,state).sequence);}
 [Fact] public void AdoptRefusesOldSequenceMismatchAndHeldLock(){var f=s.Files("1");var c=s.Publish(f,2);var root=s.Install(c,f);var c3=s.Publish(s.Files("3"),3);
  // Channel c has sequence 2, equal to the installed one, so adoption needs a higher sequence.
  Assert.Equal("Adocao local exige uma sequencia maior.",Assert.Throws<SecurityFailure>(()=>Core.AdoptLocal(root,c)).Message);
  Assert.Equal("Arquivo local corrompido: data/map.bin",Assert.Throws<SecurityFailure>(()=>Core.AdoptLocal(root,c3)).Message);
  // An exclusive handle on cylarel.lock makes AdoptLocal fail with IOException.
  using(new FileStream(root+"/cylarel.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))Assert.Throws<IOException>(()=>Core.AdoptLocal(root,c3));}
 /// <summary>The launcher is started under the tests' X display while this process holds its lock; its dialog is answered with Return.</summary>
 [Fact] public void SecondLauncherIsRefusedWhileLockIsHeld(){var f=s.Files("1");var root=s.Install(s.Publish(f,1),f);
  using(var lockFile=new FileStream(root+"/cylarel.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){lockFile.Lock(0,1);var p=Stubs.Start("mono",Stubs.Quote(root+"/Launcher.exe"));
   // Up to 60 waits of half a second each, pressing Return after every wait so the refusal dialog
   // closes.
   for(int i=0;i<60&&!p.WaitForExit(500);i++)Stubs.Run("xdotool","key Return");Assert.True(p.HasExited);}
  // A launcher refused at the lock must not have created a logs folder.
  Assert.False(Directory.Exists(root+"/logs"));}
}
