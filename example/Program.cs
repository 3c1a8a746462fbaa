/*
 * Runs the TextService as a remoting server over an encrypted TCP, XHTTP or web-hosted HTTP
 * channel, or calls it as a client. Main picks the mode from the first argument and registers the
 * channel before publishing or calling. Server modes then publish the service and block. Client
 * modes call Reverse once per remaining argument and then unregister their channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using PELDEBEX.ServerCluster.Server;

namespace PELDEBEX.ServerCluster.Channel.Encrypted.Example;

public class TextService : MarshalByRefObject
{
    public string Reverse(string text)
    {
        return new string(text.Reverse().ToArray());
    }
}

public static class Program
{
    private const string Usage = @"usage:
  server <ServerType> <port>
  client <ServerType> <url> <text>...
  xhttp <port>
  web <port>
  http-client <url> <text>...";

    public static int Main(string[] args)
    {
        // With no arguments FirstOrDefault gives null, and a known mode with the wrong argument
        // count fails its when guard; both end in the usage text and exit code 1.
        switch (args.FirstOrDefault())
        {
            case "server" when args.Length == 3:
                EncryptedServerChannel.RegisterEncryptedTcpChannel(ParseServerType(args[1]), int.Parse(args[2]));
                Serve();
                return 0;
            case "client" when args.Length >= 3:
                var serverType = ParseServerType(args[1]);
                EncryptedClientChannel.RegisterEncryptedTcpChannel(serverType);
                Call(args[2], args.Skip(3));
                EncryptedClientChannel.UnregiserEncryptedTcpChannel(serverType);
                return 0;
            case "xhttp" when args.Length == 2:
                EncryptedServerChannel.RegisterEncryptedXHttpChannel(int.Parse(args[1]));
                Serve();
                return 0;
            case "web" when args.Length == 2:
                // This channel listens on nothing itself, so WebServer.Run feeds it requests; it
                // must be registered first because Run finds it among the registered channels.
                EncryptedServerChannel.RegisterEncryptedHttpChannel();
                Publish();
                WebServer.Run(int.Parse(args[1]));
                return 0;
            case "http-client" when args.Length >= 2:
                EncryptedClientChannel.RegiserEncryptedHttpChannel();
                Call(args[1], args.Skip(2));
                EncryptedClientChannel.UnregiserEncryptedHttpChannel();
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 1;
        }
    }

    private static ServerType ParseServerType(string name)
    {
        // Case is ignored, so "mculite" gives McuLite; an unknown name makes Enum.Parse throw.
        return (ServerType)Enum.Parse(typeof(ServerType), name, true);
    }

    private static void Publish()
    {
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(TextService), "TextService", WellKnownObjectMode.Singleton);
    }

    private static void Serve()
    {
        Publish();
        Console.WriteLine("Serving TextService; press Enter to stop.");
        Console.ReadLine();
    }

    private static void Call(string url, IEnumerable<string> texts)
    {
        // The proxy does not connect here, and each Reverse call can fail on its own, so a failure
        // is printed for that text and the remaining texts are still tried.
        var service = (TextService)Activator.GetObject(typeof(TextService), url);
        foreach (var text in texts)
        {
            try
            {
                Console.WriteLine($"{text} -> {service.Reverse(text)}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{text} -> error: {ex.GetType().FullName}: {ex.Message}");
            }
        }
    }
}
