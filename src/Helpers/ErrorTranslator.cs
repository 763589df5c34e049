/*
 * Shortens a raw error message for display, either by looking it up in a translation file beside
 * the running assembly or by trimming it to the text after "Message:".
 */
using System;
using System.IO;

namespace CEActDossierManager.Helpers
{
	internal static class ErrorTranslator
	{
		internal static string TranslateError(string errorMessage)
		{
			if (errorMessage == null || errorMessage.Length < 8)
			{
				return errorMessage;
			}
			var uri = new UriBuilder(new Uri(System.Reflection.Assembly.GetExecutingAssembly().Location));
			var fileName = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)), "Systemfiles", "ErrorTranslations.txt");

			foreach (var line in File.ReadLines(fileName))
			{
				var parts = line.Split(';');
				// Only lines with exactly one semicolon count, and the first line whose key occurs
				// in the message wins.
				if (parts.Length == 2 && errorMessage.Contains(parts[0], StringComparison.OrdinalIgnoreCase))
				{
					return parts[1];
				}
			}

			return ExtractMessage(errorMessage);
		}

		private static string ExtractMessage(string input)
		{
			// Example: "Failed. Message: Timeout occurred. details:" becomes "Message: Timeout
			// occurred."; without a match, only a trailing details or stacktrace label is removed.
			var pattern = @"Message:\s*(.+?)\.";
			var match = System.Text.RegularExpressions.Regex.Match(input, pattern);

			var extracted = match.Success
				? $"Message: {match.Groups[1].Value.Trim()}."
				: input;

			return System.Text.RegularExpressions.Regex.Replace(
				extracted,
				@"\s*(details:|stacktrace:)\s*$",
				"",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase
			);
		}
	}
}
