using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DomainVpn {
  // Visual states
  internal enum VisualState { Offline, Connecting, Connected, Recovering, Error }
}
