using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Server.Settings
{
	/// <summary>The "ServerSettings" document (Id "0"); members the server does not name are kept as they are stored.</summary>
	public class ServerSettings
	{
		/// <summary>
		/// Newtonsoft collects JSON members without a matching property here and writes them back
		/// when serializing. This keeps stored members the server does not name.
		/// </summary>
		[JsonExtensionData]
		private IDictionary<string, JToken> _otherSettings = new Dictionary<string, JToken>();

		public ServerSettings()
		{
		}

		public ServerSettings(ServerSettings settings)
		{
			FirstDayOfWeek = settings.FirstDayOfWeek;
			ShiftDayStart = settings.ShiftDayStart;
			// The JObject settings are shared with the source, not copied. Only the extension
			// dictionary is new, and its JToken values are still shared.
			MailingSettings = settings.MailingSettings;
			ActiveTimeSettings = settings.ActiveTimeSettings;
			Setup = settings.Setup;
			CustomWorkTimeSettings = settings.CustomWorkTimeSettings;
			_otherSettings = new Dictionary<string, JToken>(settings._otherSettings);
		}

		/// <summary>
		/// Sunday (0) when missing. ShiftDayStart is then 0.
		/// </summary>
		public DayOfWeek FirstDayOfWeek { get; set; }

		public int ShiftDayStart { get; set; }

		public JObject MailingSettings { get; set; }

		public JObject ActiveTimeSettings { get; set; }

		public JObject Setup { get; set; }

		public JObject CustomWorkTimeSettings { get; set; }
	}
}
