// Stand-in for the vendor's licence server (the client of its licence web service). The server is
// not to be had here: every call is refused as a connection refusal, a WebException, as when
// nothing answers at the service's address. It holds no key and never answers with a licence.
using System.Net;

namespace Final
{
    internal class AuthenticationService
    {
        public string Url { get; set; }
        public bool AllowAutoRedirect { get; set; }

        public byte[] CheckLicenseV2(string sessionKey, byte[] encryptedArgs)
        {
            throw Refused();
        }

        public string ActivateMachine(string vendorCode, string moduleName, string machineID, string licenseKey)
        {
            throw Refused();
        }

        WebException Refused()
        {
            return new WebException(string.Format("Unable to connect to the remote server ({0}): connection refused", Url), WebExceptionStatus.ConnectFailure);
        }
    }
}
