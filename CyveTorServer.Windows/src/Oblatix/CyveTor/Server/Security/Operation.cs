namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>What a user may do on the server; the server roles grant them (see <see cref="Authorizer"/>).</summary>
	public enum Operation
	{
		/// <summary>
		/// Role 1 in Authorizer is granted every value of this enum.
		/// </summary>
		SetServerSettings = 1
	}
}
