/*
 * Two string helpers for putting text into views and scripts.
 */
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.BarionPayment.Extensions
{
    public static class StringExtensions
    {
        public static IHtmlContent ConvertToHtmlString(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new HtmlString(string.Empty); 
            }

            // Turns each backslash-escaped quote into a plain quote before the text is wrapped as
            // unencoded HTML.
            text = text.Replace("\\\"", "\"");

            return new HtmlString(text);
        }

        public static string FixIllegalJavaScriptChars(this string text)
         {
              if (string.IsNullOrWhiteSpace(text))
              {
                   return text;
              }

              // Prefixes each single quote with a backslash so the text fits in a single-quoted
              // JavaScript string.
              text = text.Replace("'", "\\\'");

              return text;
         }


    }
}
