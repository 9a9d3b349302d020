/*
 * Runs the update on a worker thread, falls back to the installed copy when the network fails,
 * verifies the chosen release again and starts its executable. Main holds the lock file for the
 * window's whole life. The window stays hidden, with closing blocked, until the game exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

class Launcher:Form{
 Label status=new Label{Left=24,Top=75,Width=510,Height=52,Text="Verificando atualizacoes..."};
 ProgressBar bar=new ProgressBar{Left=24,Top=136,Width=510,Height=22};
 string root=AppDomain.CurrentDomain.BaseDirectory;bool running;Stopwatch paint=Stopwatch.StartNew();
 public Launcher(){Text="CYLAREL OT";ClientSize=new Size(558,190);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
  Controls.Add(new Label{Left=24,Top=23,Width=500,Height=38,Text="CYLAREL OT",Font=new Font("Segoe UI",22,FontStyle.Bold)});Controls.Add(status);Controls.Add(bar);
  using(var s=GetType().Assembly.GetManifestResourceStream("cylarel.ico"))if(s!=null)Icon=new Icon(s);
  Shown+=async delegate{await Run();};FormClosing+=delegate(object s,FormClosingEventArgs e){if(running)e.Cancel=true;};}
 /// <summary>
 /// Updates that come less than 60 ms after the last one are dropped, but a value of 100 is never
 /// dropped by the timer. Invoke moves the change onto the UI thread because the callers run on
 /// worker threads.
 /// </summary>
 void Progress(string text,int percent){if(percent<100&&paint.ElapsedMilliseconds<60)return;paint.Restart();if(IsHandleCreated)Invoke(new Action(delegate{status.Text=text;bar.Value=Math.Max(0,Math.Min(100,percent));}));}
 void Log(string msg){Directory.CreateDirectory(Path.Combine(root,"logs"));File.AppendAllText(Path.Combine(root,"logs","launcher.log"),DateTime.UtcNow.ToString("o")+" "+msg+Environment.NewLine);}
 async Task Run(){running=true;try{Cylarel.State state=null;var origin=new Uri("https://updates.example/updates/windows/stable/");
   try{
    state=await Task.Run(()=>Cylarel.Core.Update(root,origin,Progress,Log));
   }catch(System.Net.WebException ex){
    // Only network failures take this path, including a WebException rethrown after three failed
    // download attempts. The installed release is checked against its cached manifest, which may
    // be expired.
    Log("Rede indisponivel: "+ex.Status+"; verificando copia instalada.");state=Cylarel.Core.LoadState(root);Cylarel.Core.Verify(Cylarel.Core.ClientPath(root,state),Cylarel.Core.Cached(root,state),Progress);Progress("Servidor de atualizacoes indisponivel. Abrindo versao instalada verificada.",100);
   }
   // The release is verified again right before launch, whichever path chose it.
   var m=Cylarel.Core.Cached(root,state);var client=Cylarel.Core.ClientPath(root,state);await Task.Run(()=>Cylarel.Core.Verify(client,m,Progress));Log("Iniciando "+m.version);
   var p=Process.Start(new ProcessStartInfo(Cylarel.Core.Safe(client,m.executable)){WorkingDirectory=client,UseShellExecute=false});Hide();await Task.Run(()=>p.WaitForExit());Log("Cliente encerrado: "+p.ExitCode);
  }catch(Exception ex){try{Log(ex.ToString());}catch{}MessageBox.Show("Nao foi possivel iniciar com seguranca.\n\n"+ex.Message+"\n\nOs arquivos da versao anterior foram preservados.","CYLAREL OT",MessageBoxButtons.OK,MessageBoxIcon.Error);}
  finally{running=false;Close();}}
 /// <summary>
 /// The lock stays held until Application.Run returns, and an IOException here usually means
 /// another instance or process holds it.
 /// </summary>
 [STAThread]static void Main(){Application.EnableVisualStyles();string root=AppDomain.CurrentDomain.BaseDirectory;try{using(var lockFile=new FileStream(Path.Combine(root,"cylarel.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){lockFile.Lock(0,1);Application.Run(new Launcher());}}catch(IOException){MessageBox.Show("O CYLAREL OT ja esta aberto ou a pasta esta em uso.","CYLAREL OT");}}
}
