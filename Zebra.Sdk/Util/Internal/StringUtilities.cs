namespace Zebra.Sdk.Util.Internal
{
	internal static class StringUtilities
	{
		/// <summary>Trims s and drops one pair of surrounding double quotes, e.g. "\"XXQ\"\r\n" gives "XXQ".</summary>
		public static string StripQuotes(string s)
		{
			s = s.Trim();
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
			{
				s = s.Substring(1, s.Length - 2);
			}
			return s;
		}
	}
}
