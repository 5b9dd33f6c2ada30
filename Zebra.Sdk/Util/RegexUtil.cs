namespace Zebra.Sdk.Util
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

	public static class RegexUtil
	{
		/// <summary>
		/// The groups of the first match of regex in input, whole match first ("" for a group that took no part);
		/// an empty list when there is no match.
		/// </summary>
		public static List<string> GetMatches(string regex, string input)
		{
			var match = Regex.Match(input, regex);
			return match.Success ? match.Groups.Cast<Group>().Select(g => g.Value).ToList() : new List<string>();
		}
	}
}
