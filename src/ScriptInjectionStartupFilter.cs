/*
 * Adds middleware ahead of the rest of the pipeline that intercepts GET requests for the web
 * client's index page and buffers whatever downstream handlers write. When the result is an
 * uncompressed 200 HTML response, it inserts a script tag before the closing body tag. Other
 * requests and responses pass through unchanged.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Jellyfin.Plugin.LightsOffTimer;

/// <summary>
/// Injects a &lt;script defer&gt; tag into the web client's index HTML.
/// The client script itself is fetched from /LightsOffTimer/client.js.
/// </summary>
public class ScriptInjectionStartupFilter : IStartupFilter
{
    /// <summary>
    /// The relative src resolves from /web/index.html to /LightsOffTimer/client.js under the same
    /// base path.
    /// </summary>
    private const string Tag = "<script defer src=\"../LightsOffTimer/client.js\"></script>";

    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
    {
        // The middleware is added before next(app) runs, so it sits in front of everything the
        // application registers itself.
        return app =>
        {
            app.Use(async (ctx, nextMiddleware) =>
            {
                var path = ctx.Request.Path.Value ?? string.Empty;
                // Matches paths such as "/web/" and "/web/index.html" under any base path,
                // case-insensitively.
                bool isIndex = HttpMethods.IsGet(ctx.Request.Method)
                    && (path.EndsWith("/web/", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith("/web/index.html", StringComparison.OrdinalIgnoreCase));
                if (!isIndex)
                {
                    await nextMiddleware();
                    return;
                }

                // Ask for an uncompressed body so we can edit it.
                ctx.Request.Headers.Remove("Accept-Encoding");
                // Dropping the conditional headers keeps downstream from answering 304 with no
                // body, which would leave nothing to edit.
                ctx.Request.Headers.Remove("If-None-Match");
                ctx.Request.Headers.Remove("If-Modified-Since");

                var original = ctx.Response.Body;
                var buffer = new MemoryStream();
                try
                {
                    ctx.Response.Body = buffer;
                    try
                    {
                        await nextMiddleware();
                    }
                    finally
                    {
                        // The real stream is restored even when downstream throws, before the
                        // exception leaves this middleware.
                        ctx.Response.Body = original;
                    }

                    buffer.Position = 0;
                    // Responses that are not 200, not HTML or still encoded are copied back byte
                    // for byte.
                    bool isHtml = ctx.Response.StatusCode == StatusCodes.Status200OK
                        && (ctx.Response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) ?? false)
                        && !ctx.Response.Headers.ContainsKey("Content-Encoding");

                    if (!isHtml)
                    {
                        await buffer.CopyToAsync(original);
                        return;
                    }

                    string html = Encoding.UTF8.GetString(buffer.ToArray());
                    // The Contains check keeps the tag from being added a second time.
                    if (!html.Contains("LightsOffTimer/client.js", StringComparison.Ordinal))
                    {
                        int i = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                        // Without a closing body tag, the script tag is appended at the very end.
                        html = i >= 0 ? html.Insert(i, Tag) : html + Tag;
                    }

                    byte[] bytes = Encoding.UTF8.GetBytes(html);
                    // The length must be reset because the insertion changes the byte count;
                    // removing the ETag and sending no-cache stop browsers from reusing a copy
                    // without the tag.
                    ctx.Response.ContentLength = bytes.Length;
                    ctx.Response.Headers.Remove("ETag");
                    ctx.Response.Headers.CacheControl = "no-cache";
                    await original.WriteAsync(bytes);
                }
                finally
                {
                    await buffer.DisposeAsync();
                }
            });
            next(app);
        };
    }
}
