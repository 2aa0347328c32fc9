using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared
{
	/// <summary>The program's settings: the first source that has a key gives its value, the default source last.</summary>
	public class GlobalAppSettings
	{
		private readonly List<ISettingsSource> _sources = new List<ISettingsSource>();
		private ISettingsSource _defaultSource;

		public void AddSource(ISettingsSource source)
		{
			_sources.Add(source);
		}

		public void SetDefaultSource(ISettingsSource source)
		{
			_defaultSource = source;
		}

		public IGlobalAppSettingsSnapshot GetSnapshot()
		{
			// The snapshot copies the list, so sources added later are not in it. The default
			// source is asked last.
			var sources = _defaultSource == null ? _sources.ToArray() : _sources.Append(_defaultSource).ToArray();
			return new GlobalAppSettingsSnapshot(sources);
		}

		private class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
		{
			private readonly ISettingsSource[] _sources;

			public GlobalAppSettingsSnapshot(ISettingsSource[] sources)
			{
				_sources = sources;
			}

			public string GetValue(string key)
			{
				// A null value counts as a missing key, so the next source answers. The result is
				// null when no source has the key.
				return _sources.Select(s => s.Settings.GetValue(key)).FirstOrDefault(v => v != null);
			}
		}
	}
}
