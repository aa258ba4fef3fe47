/*
 * Declares an asynchronous contract that turns a host name into an array of strings.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DomainVpn {
  public interface IResolver {
    Task<string[]> Resolve(string host);
  }
}
