// Stand-in for the host product's own HCAdminLib library, which no registry serves. It holds only
// the member that the program calls. Its scheme: the stored text is the Base64 of the password's
// UTF-8 bytes; the key and mode arguments are not used.
using System;
using System.Text;

namespace HCAdminLib
{
	public class AuthenticationClass
	{
		public string Decrypt(string szText, string szKey, int iMode)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(szText));
		}
	}
}
