/*
 * Adds Results.Extensions.Html, which throws on a null extension target and wraps the string in an
 * HTML result.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.Web;

public static class ResultsExtensions
{
    public static IResult Html(this IResultExtensions resultExtensions, string html)
    {
        ArgumentNullException.ThrowIfNull(resultExtensions);
        return new HtmlResult(html);
    }
}
