/*
 * Declares three split-routing modes and an asynchronous engine contract to start with a profile
 * and address, stop, and report health.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DomainVpn {
  public enum SplitMode { AllVpn = 0, OnlySelected = 1, ExceptSelected = 2 }

  public interface IEngine {
    Task Start(Profile profile, string ip);
    Task Stop();
    Task<TunnelHealth> Health(string publicKey);
  }
}
