/*
 * Escapes stray angle brackets in HTML text while leaving tags and their quoted attribute values
 * intact. SanitizeHtml scans the input once and tracks whether it is inside a tag and inside a
 * quoted value. Ordinary characters are only counted, and AppendBuffer copies each counted run in
 * a single Substring whenever a character needing handling is reached, and once more at the end.
 */
using System;
using System.Linq;

namespace DalbeNia.BooruClient.Helpers
{
    static class HtmlHelper
    {

        /// <summary>
        /// Copies the appendableCount characters ending just before index i and resets the count;
        /// the run is contiguous because every character that is not counted flushes first.
        /// </summary>
        static void AppendBuffer(System.Text.StringBuilder sanitizedHtml, string html, int i, ref int appendableCount)
        {
            if (appendableCount > 0)
            {
                sanitizedHtml.Append(html.Substring(i - appendableCount, appendableCount));
                appendableCount = 0;
            }
        }

        internal static string SanitizeHtml(this string html)
        {
            int appendableCount = 0;
            bool tagStarted = false;
            bool quoteStarted = false;

            // Each input character yields at most four output characters (&lt; or &gt;), so this
            // capacity avoids regrowth.
            System.Text.StringBuilder sanitizedHtml = new System.Text.StringBuilder((int)(html.Length * 4));

            for (int i = 0; i < html.Length; i++)
            {

                if (html[i] == '"' && tagStarted)
                {
                    AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                    quoteStarted = !quoteStarted;
                    sanitizedHtml.Append('"');
                    continue;
                }

                // Inside a quoted attribute value every character, including angle brackets, is
                // kept verbatim.
                if (quoteStarted)
                {
                    appendableCount++;
                    continue;
                }

                if (tagStarted)
                {
                    if (html[i] == '<')
                    {
                        AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                        sanitizedHtml.Append(@"&lt;");
                        continue;
                    }

                    if (html[i] == '>')
                    {
                        AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                        tagStarted = false;
                        sanitizedHtml.Append('>');
                        continue;
                    }

                    appendableCount++;
                }
                else
                {

                    if (html[i] == '<')
                    {
                        AppendBuffer(sanitizedHtml, html, i, ref appendableCount);

                        // A '<' opens a tag only if no other '<' comes before the next '>' or
                        // quote; in "a < b <i>" the first '<' meets '<' first and becomes &lt;,
                        // while the second opens the tag.
                        int nextGT = html.IndexOfAny(new[] { '<', '>', '"' }, i + 1);

                        if (nextGT >= 0 && html[nextGT] == '<')
                        {
                            sanitizedHtml.Append(@"&lt;");
                        }
                        else
                        {
                            tagStarted = true;
                            sanitizedHtml.Append('<');
                        }

                        continue;
                    }

                    if (html[i] == '>')
                    {
                        AppendBuffer(sanitizedHtml, html, i, ref appendableCount);
                        sanitizedHtml.Append(@"&gt;");
                        continue;
                    }

                    appendableCount++;
                }
            }

            AppendBuffer(sanitizedHtml, html, html.Length, ref appendableCount);

            string s = sanitizedHtml.ToString();

            return s;
        }

    }
}
