/*
 * Stand-in for the 2010 game client, a host program that is not rebuilt here. Started as the
 * editor with one place file, or as the player with `-script <bootstrap> <map>`, it loads the file
 * as XML and prints what it got: its arguments, the number of top-level items, the hat meshes under
 * ReBlocksHatMeshes and the bootstrap call, checking that the Lua file the bootstrap loads is in its
 * content folder. For a dedicated join it sends one datagram to the port in reblocksJoin(...) and
 * prints the answer. Then it shows a window titled with the map's file name until it is closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string map = args[args.Length - 1];
        Console.WriteLine("client arguments: " + string.Join(" | ", args));
        XElement root = XDocument.Load(map).Root!;
        Console.WriteLine($"client items: {root.Elements("Item").Count()}");
        foreach (XElement mesh in root.Descendants("Item")
            .Where(item => (string?)item.Attribute("referent") == "ReBlocksHatMeshes").Elements("Item"))
        {
            Console.WriteLine("client hat mesh: " + mesh.Descendants("url").First().Value);
        }
        if (args[0] == "-script")
        {
            Match bootstrap = Regex.Match(args[1], @"dofile\('rbxasset://([^']+)'\); (.*) end\)\z");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content", bootstrap.Groups[1].Value);
            Console.WriteLine((File.Exists(script) ? "client bootstrap: " : "client bootstrap file missing: ") + bootstrap.Groups[2].Value);
            Match join = Regex.Match(bootstrap.Groups[2].Value, @"\AreblocksJoin\(([0-9]+),");
            if (join.Success)
            {
                using UdpClient udp = new();
                udp.Client.ReceiveTimeout = 10000;
                udp.Connect(IPAddress.Loopback, int.Parse(join.Groups[1].Value));
                byte[] datagram = Encoding.UTF8.GetBytes("client datagram");
                udp.Send(datagram, datagram.Length);
                IPEndPoint? from = null;
                Console.WriteLine("client dedicated answer: " + Encoding.UTF8.GetString(udp.Receive(ref from)));
            }
        }
        Application.Run(new Form { Text = Path.GetFileName(map) });
    }
}
