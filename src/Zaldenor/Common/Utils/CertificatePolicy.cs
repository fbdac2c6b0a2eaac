using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Zaldenor.Common.Utils
{
	/// <summary>
	/// Certificate check for servers whose certificates are known to be bad (AllowBadSSL).
	/// </summary>
	public class CertificatePolicy
	{
		/// <summary>
		/// Accepts the server's certificate whatever its errors.
		/// </summary>
		public static bool ValidateServerRequest(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return true;
		}
	}
}
