// Stand-in for Windows sign-in (Negotiate/Kerberos/NTLM), which is not rebuilt here: the scheme "Negotiate" takes the
// signed-in Windows account from the request header "X-Windows-Account" (e.g. "CORP\alice"), where a Windows negotiate
// handler would have taken it from the Windows logon. No header: not signed in; the challenge is 401 with
// "WWW-Authenticate: Negotiate", as the real scheme answers.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Security
{
	public class WindowsAccountAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
	{
		public const string SchemeName = "Negotiate";
		public const string AccountHeader = "X-Windows-Account";

		public WindowsAccountAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
			: base(options, logger, encoder)
		{
		}

		protected override Task<AuthenticateResult> HandleAuthenticateAsync()
		{
			string account = Request.Headers[AccountHeader];
			if (string.IsNullOrEmpty(account))
			{
				return Task.FromResult(AuthenticateResult.NoResult());
			}

			// Only a name claim is issued; a real Negotiate sign-in also carries Windows group
			// claims.
			var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, account) }, SchemeName);
			return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
		}

		protected override Task HandleChallengeAsync(AuthenticationProperties properties)
		{
			Response.StatusCode = 401;
			Response.Headers["WWW-Authenticate"] = SchemeName;
			return Task.CompletedTask;
		}
	}
}
