// Stand-in for a handheld capture device (MDE), which cannot be had on this machine: it calls the
// server's MDECommunication over the .NET Remoting tcp channel and prints what the server returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml.Linq;
using System.Xml.Serialization;
using MDEServer;

namespace MdeDevice
{
    static class Program
    {
        const string Usage = "usage: mono MdeDevice.exe [--url tcp://host:port/uri] "
            + "ping|documents|eancodes|art|lager|config|store <file.xml>...|confirm <key>... <deviceKey>";

        static int Main(string[] args)
        {
            var a = new List<string>(args);
            string url = null;
            int i = a.IndexOf("--url");
            if (i >= 0 && i + 1 < a.Count)
            {
                url = a[i + 1];
                a.RemoveRange(i, 2);
            }
            if (a.Count < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            var server = (MDECommunication)Activator.GetObject(typeof(MDECommunication), url ?? UrlFromServerConfig());
            string deviceKey = a[1];
            string[] rest = a.Skip(2).ToArray();
            try
            {
                switch (a[0])
                {
                    case "ping": server.Ping(); Console.WriteLine("Ping ok"); break;
                    case "documents": Print(server.GetNextDocuments(deviceKey)); break;
                    case "eancodes": Print(server.GetNextEANCodes(deviceKey)); break;
                    case "art": Print(server.GetNextArtStamm(deviceKey)); break;
                    case "lager": Print(server.GetNextLagerStamm(deviceKey)); break;
                    case "config": Print(server.GetNextConfigurations(deviceKey)); break;
                    case "store":
                        var serializer = new XmlSerializer(typeof(Document));
                        Document[] docs = rest.Select(f => { using (var s = File.OpenRead(f)) return (Document)serializer.Deserialize(s); }).ToArray();
                        server.StoreDocument(deviceKey, docs);
                        Console.WriteLine(docs.Length + " Beleg(e) gespeichert");
                        break;
                    case "confirm":
                        server.ConfirmDocuments(deviceKey, rest);
                        Console.WriteLine(rest.Length + " bestätigt");
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Fehler vom Server: " + e.Message);
                return 1;
            }
        }

        /// <summary>The server's tcp channel as its shipped config (copied beside this program) sets it.</summary>
        static string UrlFromServerConfig()
        {
            XDocument cfg = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MDEServer.exe.config"));
            XElement channel = cfg.Descendants("channel").First(c => (string)c.Attribute("ref") == "tcp");
            XElement service = cfg.Descendants("wellknown").First();
            return "tcp://" + ((string)channel.Attribute("bindTo") ?? "localhost") + ":" + (string)channel.Attribute("port")
                + "/" + (string)service.Attribute("objectUri");
        }

        static void Print<T>(T[] items)
        {
            var serializer = new XmlSerializer(typeof(T));
            foreach (T item in items)
            {
                Console.WriteLine("# ServerFileName: " + typeof(T).GetField("ServerFileName").GetValue(item));
                serializer.Serialize(Console.Out, item);
                Console.WriteLine();
            }
            Console.WriteLine(items.Length + " Objekt(e)");
        }
    }
}
