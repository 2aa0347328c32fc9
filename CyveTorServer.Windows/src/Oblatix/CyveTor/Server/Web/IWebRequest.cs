namespace Oblatix.CyveTor.Server.Web
{
	public interface IWebRequest
	{
		/// <summary>
		/// 0 when the request is no API request.
		/// </summary>
		int ApiVersion { get; }
	}
}
