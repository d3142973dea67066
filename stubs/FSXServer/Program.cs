// Stand-in for the flight simulator side of FSX2BMAP, which this project does not hold. From a
// flight file it computes the four blocks that MainWindow reads (own aircraft, AI planes, AI
// ships, flight plan), answers "CMD:1".."CMD:4" with them over TCP (Network ON) and, on
// Windows, also holds them as the named shared-memory blocks (Network OFF).
//   dotnet run --project stubs/FSXServer -- FLIGHTFILE [PORT]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FSXServer
{
    class Program
    {
        static readonly string[] Names = { "FSX2BMAP_DATA", "FSX2BMAP_AI", "FSX2BMAP_AIB", "FSX2BMAP_PLAN" };
        static readonly string[] Commands = { "CMD:1", "CMD:2", "CMD:3", "CMD:4" };

        // Held while the server runs, so the named blocks stay open.
        static readonly List<MemoryMappedFile> Maps = new List<MemoryMappedFile>();

        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: FSXServer FLIGHTFILE [PORT]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 8000;

            byte[][] blocks;
            try
            {
                blocks = ReadFlight(args[0]);
            }
            catch (FormatException ex)
            {
                Console.Error.WriteLine(args[0] + ": " + ex.Message);
                return 1;
            }

            //共有メモリ (名前付きのマップは Windows のみ)
            if (OperatingSystem.IsWindows())
            {
                for (int i = 0; i < 4; i++)
                {
                    MemoryMappedFile mmf = MemoryMappedFile.CreateNew(Names[i], blocks[i].Length);
                    using (var stream = mmf.CreateViewStream())
                    {
                        stream.Write(blocks[i], 0, blocks[i].Length);
                    }
                    Maps.Add(mmf);
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream(), blocks);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("connection dropped: " + ex.Message);
                    }
                }
            }
        }

        // Reads the UTF-16 request (5 chars), writes the block it names; the caller then closes.
        static void Serve(NetworkStream ns, byte[][] blocks)
        {
            ns.ReadTimeout = 2000;
            byte[] req = new byte[10];
            int got = 0;
            int n;
            while (got < req.Length && (n = ns.Read(req, got, req.Length - got)) > 0)
            {
                got = got + n;
            }
            string cmd = Encoding.Unicode.GetString(req, 0, got);
            int i = Array.IndexOf(Commands, cmd);
            if (i < 0)
            {
                Console.WriteLine("unknown request \"" + cmd + "\"");
                return;
            }
            ns.Write(blocks[i], 0, blocks[i].Length);
            Console.WriteLine(cmd + ": " + blocks[i].Length + " bytes");
        }

        /// <summary>
        /// DATA is the six doubles of the own aircraft. AI, AIB and PLAN are an int count at
        /// offset 0, then records from offset 8: AI 4 doubles and three 32-byte texts, AIB 3
        /// doubles, an int and a 32-byte text, PLAN 2 doubles.
        /// </summary>
        static byte[][] ReadFlight(string path)
        {
            BinaryWriter[] w = new BinaryWriter[4];
            int[] count = new int[4];
            for (int i = 0; i < 4; i++)
            {
                w[i] = new BinaryWriter(new MemoryStream());
                if (i > 0)
                {
                    w[i].Write(0L);
                }
            }

            string[] lines = File.ReadAllLines(path);
            for (int ln = 0; ln < lines.Length; ln++)
            {
                string[] f = lines[ln].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                {
                    continue;
                }
                try
                {
                    switch (f[0])
                    {
                        case "own": // ALT LAT LON HEADING BANK PITCH
                            Need(f, 7);
                            for (int j = 1; j <= 6; j++)
                            {
                                w[0].Write(Number(f[j]));
                            }
                            count[0]++;
                            break;
                        case "ai": // ALT LAT LON HEADING ATCID LIVERY TITLE
                            Need(f, 8);
                            for (int j = 1; j <= 4; j++)
                            {
                                w[1].Write(Number(f[j]));
                            }
                            w[1].Write(Text(f[5]));
                            w[1].Write(Text(f[6]));
                            w[1].Write(Text(string.Join(" ", f, 7, f.Length - 7)));
                            count[1]++;
                            break;
                        case "ship": // LAT LON HEADING CARRIER TITLE
                            Need(f, 6);
                            for (int j = 1; j <= 3; j++)
                            {
                                w[2].Write(Number(f[j]));
                            }
                            w[2].Write(int.Parse(f[4], CultureInfo.InvariantCulture));
                            w[2].Write(Text(string.Join(" ", f, 5, f.Length - 5)));
                            count[2]++;
                            break;
                        case "wpt": // LAT LON
                            Need(f, 3);
                            w[3].Write(Number(f[1]));
                            w[3].Write(Number(f[2]));
                            count[3]++;
                            break;
                        default:
                            throw new FormatException("unknown item \"" + f[0] + "\"");
                    }
                }
                catch (FormatException ex)
                {
                    throw new FormatException("line " + (ln + 1) + " \"" + lines[ln] + "\": " + ex.Message);
                }
            }
            if (count[0] != 1)
            {
                throw new FormatException("needs one \"own\" line, has " + count[0]);
            }

            byte[][] blocks = new byte[4][];
            for (int i = 0; i < 4; i++)
            {
                if (i > 0)
                {
                    w[i].Seek(0, SeekOrigin.Begin);
                    w[i].Write(count[i]);
                }
                blocks[i] = ((MemoryStream)w[i].BaseStream).ToArray();
            }
            return blocks;
        }

        static void Need(string[] f, int words)
        {
            if (f.Length < words)
            {
                throw new FormatException("needs " + words + " words, has " + f.Length);
            }
        }

        static double Number(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // One byte a char, zero-padded to 32 bytes, as MainWindow reads it; longer text is cut.
        static byte[] Text(string s)
        {
            byte[] b = new byte[32];
            byte[] t = Encoding.Latin1.GetBytes(s);
            Array.Copy(t, b, Math.Min(t.Length, 32));
            return b;
        }
    }
}
