// Stand-in for the OWIN self-host (Owin, Microsoft.Owin.Hosting and Web API's UseWebApi; those
// packages are not served here): only the members that src/ calls. WebApp.Start serves its URL
// with System.Net.HttpListener and hands each request to Web API's own HttpServer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // This stub keeps a single HttpServer in Properties, so only the last UseWebApi call
            // takes effect. Web API's UseWebApi instead adds a middleware to the pipeline on every
            // call.
            app.Properties["webapi.server"] = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        /// <summary>Creates the startup class, calls its Configuration and serves url until disposed.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            object startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });
            return new Host(url.TrimEnd('/') + "/", new HttpMessageInvoker((HttpServer)app.Properties["webapi.server"]));
        }

        private class Host : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly HttpMessageInvoker server;

            public Host(string prefix, HttpMessageInvoker server)
            {
                this.server = server;
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    // This stub handles each request to completion before accepting the next. The
                    // OWIN HttpListener host serves requests concurrently.
                    await Handle(context);
                }
            }

            private async Task Handle(HttpListenerContext context)
            {
                HttpListenerRequest req = context.Request;
                HttpListenerResponse res = context.Response;
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url);
                    request.Content = new StreamContent(req.InputStream);
                    foreach (string name in req.Headers.AllKeys)
                    {
                        if (!request.Headers.TryAddWithoutValidation(name, req.Headers.GetValues(name)))
                            request.Content.Headers.TryAddWithoutValidation(name, req.Headers.GetValues(name));
                    }
                    HttpResponseMessage response = await server.SendAsync(request, CancellationToken.None);
                    // Only the status, content type and body are copied back here. The OWIN host
                    // passes on the other response headers as well.
                    res.StatusCode = (int)response.StatusCode;
                    if (response.Content != null)
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        res.ContentType = response.Content.Headers.ContentType?.ToString();
                        res.ContentLength64 = body.Length;
                        await res.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
                catch (Exception e)
                {
                    res.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                res.Close();
            }

            public void Dispose()
            {
                listener.Close();
                server.Dispose();
            }
        }
    }
}
