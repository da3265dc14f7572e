using System.Text;


namespace Storefront.Render.Core.Extensions;

public static class StringExtensions
{
	/// <summary>
	/// Example: "pageTitle" gives "page_title", and "HTMLBody" gives "htmlbody" because runs of
	/// capitals get no inner underscores.
	/// </summary>
	public static string ToUnderscoreCase(this string str)
	{
		var sb = new StringBuilder();
		var wasPreviousUpper = false;

		for (var i = 0; i < str.Length; i++)
		{
			var currentChar = str[i];

			if (char.IsUpper(currentChar))
			{
				// Add underscore before the uppercase letter if it's not the first character
				// and the previous character wasn't already an uppercase letter
				if (i > 0 && !wasPreviousUpper)
				{
					sb.Append('_');
				}

				sb.Append(char.ToLowerInvariant(currentChar));
				wasPreviousUpper = true;
			}
			else
			{
				sb.Append(currentChar);
				wasPreviousUpper = false;
			}
		}

		return sb.ToString();
	}
}
