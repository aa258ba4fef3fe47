/*
 * Runs an AmneziaWG tunnel as a Windows service. Start writes the profile's config into an
 * admin-only folder, installs it with amneziawg.exe and waits for the service to run. Stop stops
 * and uninstalls the service, then deletes the config. Health reads the peer's latest handshake
 * through awg.exe. Every engine call goes through Run, which allows 15 seconds and treats a
 * nonzero exit code as failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace DomainVpn {
public sealed class AwgEngine : IEngine {
 public const string TunnelName="DomainVPN";
 /// <summary>
 /// Exists, Start, Stop and Health all look up the service by this name, so it must stay in step
 /// with TunnelName.
 /// </summary>
 const string ServiceName="AmneziaWGTunnel$DomainVPN";
 public static string InstallFolder{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AmneziaWG");}}
 public static bool Available{get{return File.Exists(Path.Combine(InstallFolder,"amneziawg.exe")) && File.Exists(Path.Combine(InstallFolder,"awg.exe"));}}
 internal static string RunFolder{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),TunnelName);}}
 public static bool IsAdmin{get{return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}}
 public static bool Exists(){
  using(var s=new ServiceController(ServiceName)){
   // Reading Status forces a lookup. Win32 error 1060 means the service does not exist, so the
   // method returns false; any other failure, such as access denied, is rethrown rather than read
   // as absent.
   try{ var status=s.Status; return true; }
   catch(System.InvalidOperationException e){
    var win=e.InnerException as System.ComponentModel.Win32Exception;
    if(win!=null && win.NativeErrorCode==1060) return false;
    throw;
   }
  }
 }

 internal static void SecureFolder(){
  // A junction or symlink is refused so that the ACL and the config write cannot be redirected to
  // another location.
  if(Directory.Exists(RunFolder) && (File.GetAttributes(RunFolder) & FileAttributes.ReparsePoint)!=0) throw new Exception("Каталог конфигурации не должен быть ссылкой.");
  var security=new DirectorySecurity();
  // Inherited rules are dropped, so only Administrators and SYSTEM have access, and child files
  // inherit that.
  security.SetAccessRuleProtection(true,false);
  security.SetOwner(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null));
  foreach(var sid in new[]{System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,System.Security.Principal.WellKnownSidType.LocalSystemSid})
   security.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  if(!Directory.Exists(RunFolder)) Directory.CreateDirectory(RunFolder,security);
  else Directory.SetAccessControl(RunFolder,security);
 }

 static async Task<string> Run(string file,string args,string input=null){
  var info=new ProcessStartInfo(Path.Combine(InstallFolder,file),args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=input!=null};
  using(var p=Process.Start(info)){
   if(input!=null){ await p.StandardInput.WriteLineAsync(input); p.StandardInput.Close(); }
   // Both streams are read before waiting, so a child filling a pipe buffer cannot stall until the
   // timeout.
   var output=p.StandardOutput.ReadToEndAsync(); var error=p.StandardError.ReadToEndAsync();
   if(!await Task.Run(()=>p.WaitForExit(15000))){ try{p.Kill();}catch{} throw new Exception("Движок VPN не ответил за 15 секунд."); }
   var text=await output; await error;
   // Standard error is drained but not included in the message.
   if(p.ExitCode!=0) throw new Exception("Ошибка движка AmneziaWG (код "+p.ExitCode+"). Проверьте версию и профиль.");
   return text;
  }
 }
 public static async Task<string[]> GenerateKeys(){
  if(!Available) throw new Exception("Сначала установите AmneziaWG for Windows.");
  var privateKey=(await Run("awg.exe","genkey",null)).Trim();
  // The private key goes to pubkey on standard input, not on the command line.
  var publicKey=(await Run("awg.exe","pubkey",privateKey)).Trim();
  // Each key must decode to 32 bytes; text that is not valid base64 makes FromBase64String throw.
  if(Convert.FromBase64String(privateKey).Length!=32 || Convert.FromBase64String(publicKey).Length!=32) throw new Exception("Движок вернул некорректные ключи.");
  return new[]{privateKey,publicKey};
 }

 public async Task Start(Profile profile,string ip){
  if(!IsAdmin) throw new Exception("Для запуска туннеля нужны права администратора.");
  if(!Available) throw new Exception("Установите AmneziaWG for Windows: нужны amneziawg.exe и awg.exe.");
  if(Exists()) throw new Exception("Служба DomainVPN уже существует. Сначала отключите её.");
  SecureFolder(); string path=Path.Combine(RunFolder,"DomainVPN.conf");
  // The file is deleted and then opened with CreateNew, so it is always new inside the secured
  // folder and takes that folder's ACL.
  if(File.Exists(path)) File.Delete(path);
  using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
   var bytes=System.Text.Encoding.UTF8.GetBytes(profile.ForAddress(ip));
   stream.Write(bytes,0,bytes.Length);
  }
  try{
   await Run("amneziawg.exe","/installtunnelservice \""+path+"\"",null);
   await Task.Run(() => { using(var service=new ServiceController(ServiceName)) service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15)); });
  }catch{
   // The config is removed only if no service was left installed, since an existing service may
   // still use it.
   if(!Exists() && File.Exists(path)) File.Delete(path);
   throw;
  }
 }
 public async Task Stop(){
  if(Exists()){
   // A service already stopping is only waited for; WaitForStatus throws if it has not stopped
   // after 15 seconds.
   await Task.Run(() => { using(var service=new ServiceController(ServiceName)){ if(service.Status!=ServiceControllerStatus.Stopped){ if(service.Status!=ServiceControllerStatus.StopPending) service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(15)); } } });
   await Run("amneziawg.exe","/uninstalltunnelservice DomainVPN",null);
   // Removal is polled up to 20 times at 250 ms, so for at most 5 seconds.
   for(int i=0;i<20 && Exists();i++) await Task.Delay(250);
   if(Exists()) throw new Exception("Не удалось удалить службу DomainVPN.");
  }
  // The config is deleted even when no service exists.
  string path=Path.Combine(RunFolder,"DomainVPN.conf");
  if(File.Exists(path)) File.Delete(path);
 }

 public async Task<TunnelHealth> Health(string publicKey){
  if(!Exists()) return new TunnelHealth();
  using(var service=new ServiceController(ServiceName)){ if(service.Status!=ServiceControllerStatus.Running) return new TunnelHealth(); }
  var output=await Run("awg.exe","show DomainVPN latest-handshakes",null);
  foreach(var line in output.Split('\n')){
   var parts=line.Trim().Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
   // Each line holds a public key and a Unix-seconds timestamp. A timestamp of 0 means no
   // handshake yet, so it is skipped.
   long timestamp; if(parts.Length==2 && parts[0]==publicKey && long.TryParse(parts[1],out timestamp) && timestamp>0) return new TunnelHealth{Running=true,Handshake=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(timestamp)};
  }
  // The service is running, but no handshake has been recorded for this key.
  return new TunnelHealth{Running=true};
 }
}
}
