using QuaraDor.Practices.ORMSupportClasses;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer.DataProviders
{
    /// <summary>
    /// Reads a property's compared value out of filter predicate text, and downloads remote files
    /// to temporary paths.
    /// </summary>
    public static class DataProviderHelper
    {
        //dataProvider filter predicate is of the form: e => e.Name == "bobbuytwo" || (e.Description != null && e.Description == \"Test \\\"flow 3\\\"\"
        public static string GetPropertyFromFilter(string filterpredicate, string property, out MatchType matchType)
        {
            // Group 1 is the quoted value and may hold escaped quotes, returned as written with
            // their backslashes. The \b anchors keep "Name" from matching inside "FirstName". For
            // e.Name == "bob" this returns bob.
            Regex regex = new Regex(@"\b" + property + @"\b == ""(((\\"")|[^""])*)""");
            // The out value is set before any return and is overwritten only on a match.
            matchType = MatchType.NoMatch;
            var match = regex.Match(filterpredicate);
            if (match.Success)
            {
                matchType = MatchType.Equals;
                return match.Groups[1].Value;
            }
            else
            {
                // Tried only when no equality matched, and StartsWith only after this; the first
                // pattern that matches wins. Group 2 holds the value, because group 1 wraps the
                // whole call. The lazy .*? ends the value at the first closing quote and
                // parenthesis.
                regex = new Regex(@"(\b" + property + @"\b\.Contains\(""(.*?)""\))");
                match = regex.Match(filterpredicate);
                if (match.Success)
                {
                    matchType = MatchType.Contains;
                    return match.Groups[2].Value;
                }
                else
                {
                    regex = new Regex(@"(\b" + property + @"\b\.StartsWith\(""(.*?)""\))");
                    match = regex.Match(filterpredicate);
                    if (match.Success)
                    {
                        matchType = MatchType.StartWith;
                        return match.Groups[2].Value;
                    }
                    else
                    {
                        // Nothing matched: null is returned and matchType stays NoMatch.
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the path of the downloaded file; nothing here deletes it.
        /// </summary>
        public static string DownloadFile(string remoteUri, Microsoft.AspNetCore.Http.HttpContext context, string extension = ".ttl")
        {
            using System.Net.WebClient client = new System.Net.WebClient();


            //The remote API may need to know what site is doing the request - otherwise you may see CORS errors if the
            //remote API checks the Origin header. Because we're doing a server side request, the Origin header is not set automatically
            //(a request without a Referer, or with a relative one, names no site: then no Origin is sent)
            if (Uri.TryCreate(context.Request.Headers["Referer"].ToString(), UriKind.Absolute, out var uri) && !uri.IsFile)
                client.Headers["Origin"] = uri.Scheme + "://" + uri.Authority;

            
            // GetTempFileName creates an empty file ending in ".tmp".
            var tempPath = Path.GetTempFileName();

            // A null or empty extension keeps the ".tmp" name.
            if (!string.IsNullOrEmpty(extension))
            {
                //change the extension so that rdf store can choose the format automatically - this is messy way to do this!
                var oldPath = tempPath;
                // Cuts the four characters ".tmp" and appends the extension, so "tmpA1B2.tmp"
                // becomes "tmpA1B2.ttl". The extension must include its dot.
                tempPath = tempPath.Substring(0, tempPath.Length - 4) + extension;
                // Moves the empty placeholder file so the new name stays reserved on disk;
                // File.Move throws if that name already exists.
                File.Move(oldPath, tempPath);
            }

            // Writes over the placeholder at tempPath.
            client.DownloadFile(remoteUri, tempPath);

            return tempPath;
        }

    }
}
