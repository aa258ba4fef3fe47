/*
 * Runs a loopback SOCKS5 proxy that local applications log into with user "dvpn" and a random
 * password, and relays each session over TLS 1.2 to a remote node. Start must run first: it sets
 * Secret and Port and launches the accept loop. Each connection goes through Handle, which does
 * the greeting, credential check, request parsing, node connect and identity header. It then
 * either pumps bytes both ways for CONNECT or relays framed datagrams for UDP ASSOCIATE. The
 * shared client set, guarded by gate, lets Dispose close every open socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Security.Authentication;
namespace DomainVpn {
sealed class DvpnGateway:IDisposable{
/// <summary>
/// clients holds both accepted and egress sockets; a non-null testCertificate replaces default
/// certificate validation.
/// </summary>
readonly Profile profile;readonly string endpoint;readonly object gate=new object();readonly System.Collections.Generic.HashSet<TcpClient> clients=new System.Collections.Generic.HashSet<TcpClient>();readonly RemoteCertificateValidationCallback testCertificate;
public DvpnGateway(Profile p,string ip):this(p,ip,null){}
internal DvpnGateway(Profile p,string ip,RemoteCertificateValidationCallback testOnly){profile=p;endpoint=ip;testCertificate=testOnly;}
TcpListener listener;volatile bool stopped;Task accept;public int Port{get;private set;}public string Secret{get;private set;}
/// <summary>
/// Secret is 32 random bytes written as 64 lowercase hex characters; port 0 lets the OS choose a
/// free port, read back into Port.
/// </summary>
public void Start(){byte[] r=new byte[32];using(RandomNumberGenerator s=RandomNumberGenerator.Create())s.GetBytes(r);Secret=BitConverter.ToString(r).Replace("-","").ToLowerInvariant();listener=new TcpListener(IPAddress.Loopback,0);listener.Start(128);Port=((IPEndPoint)listener.LocalEndpoint).Port;accept=Task.Run(Accept);}
/// <summary>
/// The 256 limit counts egress sockets too, so fewer than 256 applications may be served at once.
/// </summary>
async Task Accept(){while(!stopped){TcpClient c;try{c=await listener.AcceptTcpClientAsync();}catch(ObjectDisposedException){break;}catch(SocketException){if(stopped)break;throw;}lock(gate){if(stopped||clients.Count>=256){c.Close();continue;}clients.Add(c);}Observe(Handle(c));}}
internal static void Observe(Task task){task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
/// <summary>
/// On timeout the task keeps running but is observed, and IOException is thrown; otherwise the
/// delay is cancelled and awaiting the task rethrows its fault.
/// </summary>
internal static async Task Deadline(Task task,int ms){using(var cancel=new CancellationTokenSource()){Task first=await Task.WhenAny(task,Task.Delay(ms,cancel.Token));if(first!=task){Observe(task);throw new IOException("DVPN timeout");}cancel.Cancel();await task;}}
/// <summary>
/// Each partial read gets its own timeout; a zero-byte read means the peer closed early.
/// </summary>
internal static async Task<byte[]> Read(Stream stream,int count,int timeout=15000){byte[] bytes=new byte[count];int at=0;while(at<count){var read=stream.ReadAsync(bytes,at,count-at);await Deadline(read,timeout);int n=await read;if(n==0)throw new EndOfStreamException();at+=n;}return bytes;}
internal static Task Write(Stream stream,byte[] bytes){return Deadline(stream.WriteAsync(bytes,0,bytes.Length),15000);}
/// <summary>
/// Returns the type byte plus what follows; for a domain "ab" that is type, length, 2 name bytes
/// and 2 port bytes, 6 bytes in all.
/// </summary>
internal static async Task<byte[]> Address(Stream stream){var first=await Read(stream,1);int t=first[0];byte[] rest;if(t==1){rest=await Read(stream,6);}else if(t==3){var length=await Read(stream,1);int n=length[0];if(n==0)throw new IOException("address");rest=new byte[]{(byte)n}.Concat(await Read(stream,n+2)).ToArray();}else throw new IOException("IPv4 or domain required");return new byte[]{(byte)t}.Concat(rest).ToArray();}
async Task Handle(TcpClient client){TcpClient egress=null;NetworkStream control=null;SslStream tls=null;try{try{client.NoDelay=true;control=client.GetStream();
// Only method 2, username/password, is offered back; otherwise 5,0xff tells the client no method
// fits.
var hello=await Read(control,2);if(hello[0]!=5||hello[1]==0)return;var methods=await Read(control,hello[1]);if(!methods.Contains((byte)2)){await Write(control,new byte[]{5,0xff});return;}await Write(control,new byte[]{5,2});var r=await Read(control,2);if(r[0]!=1)return;string user=Encoding.ASCII.GetString(await Read(control,r[1]));var passLength=await Read(control,1);int n=passLength[0];string pass=Encoding.ASCII.GetString(await Read(control,n));if(user!="dvpn"||!Equal(pass,Secret)){await Write(control,new byte[]{1,1});return;}await Write(control,new byte[]{1,0});
// Byte 1 must be CONNECT (1) or UDP ASSOCIATE (3); the reserved byte must be 0.
var h=await Read(control,3);if(h[0]!=5||h[2]!=0||(h[1]!=1&&h[1]!=3))return;var address=await Address(control);
// egress is registered before connecting so Dispose can close it mid-connect; a stopped gateway
// returns and the finally block closes it.
egress=new TcpClient(AddressFamily.InterNetwork);egress.NoDelay=true;lock(gate){if(stopped)return;clients.Add(egress);}await Deadline(egress.ConnectAsync(endpoint,profile.Port),10000);var wire=testCertificate==null?new SslStream(egress.GetStream(),false):new SslStream(egress.GetStream(),false,testCertificate);using(tls=wire){
await Deadline(tls.AuthenticateAsClientAsync(profile.Host,null,SslProtocols.Tls12,true),15000);var identity=Encoding.ASCII.GetBytes("DVPN\x01"+profile.DeviceId+profile.TunnelSecret);
// The last header byte selects mode, 1 for CONNECT and 2 for UDP; only CONNECT sends the target
// address.
await Write(tls,identity.Concat(new byte[]{(byte)(h[1]==1?1:2)}).ToArray());
if(h[1]==1)await Write(tls,address);
var ok=await Read(tls,1);if(ok[0]!=0)throw new IOException("Node rejected session");
if(h[1]==1){await Write(control,new byte[]{5,0,0,1,127,0,0,1,0,0});
// The first pump to finish ends the session; closing both sockets makes the other pump fail and
// stop.
var up=Pump(control,tls);var down=Pump(tls,control);try{var first=await Task.WhenAny(up,down);await first;}finally{egress.Close();client.Close();Observe(up);Observe(down);}}
else await Udp(control,tls,client,address);
}}catch(Exception ex){if(!(ex is IOException||ex is SocketException||ex is AuthenticationException||ex is ObjectDisposedException||ex is InvalidOperationException))throw;}
}finally{client.Close();if(egress!=null)egress.Close();lock(gate){clients.Remove(client);if(egress!=null)clients.Remove(egress);}}}
/// <summary>
/// ORs every character difference so the loop runs the full length whatever the first mismatch.
/// </summary>
internal static bool Equal(string a,string b){if(a.Length!=b.Length)return false;int d=0;for(int i=0;i<a.Length;i++)d|=a[i]^b[i];return d==0;}
static async Task Pump(Stream input,Stream output){var b=new byte[32768];while(true){var r=input.ReadAsync(b,0,b.Length);await Deadline(r,120000);int n=await r;if(n==0)break;await Deadline(output.WriteAsync(b,0,n),15000);}}
/// <summary>
/// expectedPort is the port from the requested address; 0 accepts datagrams from any port.
/// </summary>
static async Task Udp(Stream control,SslStream tls,TcpClient client,byte[] requested){using(var udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,0))){int udpPort=((IPEndPoint)udp.Client.LocalEndPoint).Port;await Write(control,new byte[]{5,0,0,1,127,0,0,1,(byte)(udpPort>>8),(byte)udpPort});IPEndPoint peer=null;int expectedPort=requested[requested.Length-2]<<8|requested[requested.Length-1];
// The first valid sender fixes peer. The 3-byte SOCKS prefix is dropped and a 2-byte big-endian
// length added, e.g. a 10-byte datagram becomes n=7; the 65538 cap keeps n within 16 bits.
var fromApp=Task.Run(async()=>{while(true){var r=await udp.ReceiveAsync();var bytes=r.Buffer;if(!IPAddress.IsLoopback(r.RemoteEndPoint.Address)||bytes.Length<10||bytes.Length>65538||bytes[0]!=0||bytes[1]!=0||bytes[2]!=0||(expectedPort!=0&&r.RemoteEndPoint.Port!=expectedPort))continue;if(peer==null)peer=r.RemoteEndPoint;if(!peer.Equals(r.RemoteEndPoint))continue;using(var datagram=new MemoryStream(bytes,3,bytes.Length-3))await Address(datagram);int n=bytes.Length-3;await Write(tls,new byte[]{(byte)(n>>8),(byte)n}.Concat(bytes.Skip(3)).ToArray());}});
// 7 is the smallest IPv4 address header; frames arriving before peer is known are discarded.
var fromNode=Task.Run(async()=>{while(true){var h=await Read(tls,2,120000);int n=h[0]<<8|h[1];if(n<7)throw new IOException("frame");var body=await Read(tls,n);if(peer==null)continue;var frame=new byte[]{0,0,0}.Concat(body).ToArray();await udp.SendAsync(frame,frame.Length,peer);}});
// Any byte or end of stream on the control connection ends the relay, as do failures of either
// loop.
var controlRead=Read(control,1,Timeout.Infinite);try{var done=await Task.WhenAny(fromApp,fromNode,controlRead);await done;}finally{udp.Close();client.Close();tls.Close();Observe(fromApp);Observe(fromNode);Observe(controlRead);}}}
public void Dispose(){lock(gate){stopped=true;if(listener!=null)listener.Stop();foreach(TcpClient c in clients)c.Close();clients.Clear();}if(accept!=null)Observe(accept);}
}
}
