/*
 * Declares an asynchronous call that sends a dictionary body to an origin and path with a token
 * and returns a dictionary.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DomainVpn {
  public interface IControlTransport {
    Task<Dictionary<string, object>> Send(string origin, string path, string token, Dictionary<string,object> body);
  }
}
