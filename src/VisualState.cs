using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DomainVpn {
  // Estados visuais
  internal enum VisualState { Offline, Connecting, Connected, Recovering, Error }
}
