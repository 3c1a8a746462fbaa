// Stand-in for the web server that hosts the encrypted HTTP server channel: an HttpListener hands
// each request to the registered channel's server sink chain, as a web application's host would.
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Text;

namespace PELDEBEX.ServerCluster.Channel.Encrypted.Example;

public static class WebServer
{
    public static void Run(int port)
    {
        // Single throws unless exactly one registered channel exposes IChannelReceiverHook, so the
        // hosted HTTP server channel must be the only such channel when Run starts.
        var chain = ChannelServices.RegisteredChannels.OfType<IChannelReceiverHook>().Single().ChannelSinkChain;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Web server on http://127.0.0.1:{port}/; stop it with Ctrl+C.");
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var response = context.Response;
            var requestHeaders = new TransportHeaders();
            foreach (string name in request.Headers)
            {
                requestHeaders[name] = request.Headers[name];
            }
            // HttpListener gives no such entries, so the path and verb are added under the
            // __RequestUri and __RequestVerb names that remoting transport headers use for them.
            requestHeaders["__RequestUri"] = request.Url.AbsolutePath;
            requestHeaders["__RequestVerb"] = request.HttpMethod;
            try
            {
                // A null message makes the chain start from the raw request stream, the way a host
                // hands a request to the channel.
                chain.ProcessMessage(new ServerChannelSinkStack(), null, requestHeaders, request.InputStream, out _, out var responseHeaders, out var responseStream);
                foreach (DictionaryEntry header in responseHeaders)
                {
                    // Keys starting with "__" are internal transport headers and are kept off the
                    // HTTP response.
                    if (header.Key is string name && !name.StartsWith("__"))
                    {
                        response.AddHeader(name, header.Value.ToString());
                    }
                }
                responseStream?.CopyTo(response.OutputStream);
            }
            catch (Exception ex)
            {
                // Any failure in the chain becomes a 500 whose body is the exception message as
                // UTF-8 text.
                response.StatusCode = 500;
                var message = Encoding.UTF8.GetBytes(ex.Message);
                response.OutputStream.Write(message, 0, message.Length);
            }
            // Each response is closed before the next GetContext, so requests are served one at a
            // time.
            response.Close();
        }
    }
}
