/*
 * Runs after the rest of the pipeline and handles a 401 bearer challenge. It writes a V3 home
 * resource whose only link, "manictime/token", points at the token endpoint. The body is written
 * by the first registered Newtonsoft JSON output formatter. Its media type is chosen from the
 * request's Accept header, or from Content-Type when Accept is absent.
 */
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }
        
        public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next(context);

            // The header must equal exactly "Bearer", so a challenge carrying parameters such as
            // realm or error, or several header values, is left as it is.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer" && context.Response.StatusCode == 401)
            {
                var resource = new V3HomeResource
                {
                    Links = new[]
                    {
                        V3Link.Create("manictime/token", uris.Token())
                    }
                };
                
                // First throws InvalidOperationException when no Newtonsoft JSON output formatter
                // is registered in MvcOptions.
                var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();

                var outputFormatterWriteContext = new OutputFormatterWriteContext(
                    context.Response.HttpContext,
                    writerFactory.CreateWriter,
                    typeof(V3HomeResource),
                    resource);
                
                // Only the first value of each header is used. With neither header present the
                // empty string matches no media type.
                var accept = context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ??
                             context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ?? "";

                // For example, "application/json, text/plain" yields "application/json" and
                // "text/plain". An entry with parameters such as ";q=0.9" never equals a plain
                // supported type.
                var mediaTypes = accept.Split(',').Select(a => a.Trim());
                // The formatter's first supported media type that appears in the header is used.
                var selectedMediaType = formatter.SupportedMediaTypes.FirstOrDefault(a => mediaTypes.Any(c => c.Equals(a, System.StringComparison.OrdinalIgnoreCase)));
                // When nothing matches, the write context's ContentType is left unset.
                if (selectedMediaType != null)
                {
                    outputFormatterWriteContext.ContentType = new Microsoft.Extensions.Primitives.StringSegment(selectedMediaType);
                }
                // The body is written after the downstream pipeline has finished, and the 401
                // status is kept.
                await formatter.WriteAsync(outputFormatterWriteContext);   
            }
        }
    }
}
