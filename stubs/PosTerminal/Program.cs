// Stand-in for the card terminal: a plain program, not a device. It listens on 127.0.0.1:8888 only,
// serves one connection after another, and answers each request line of the SSP1126.PcPos
// replacement from what it is sent and what it has done since it started.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elralix.PosTerminal
{
    internal static class Program
    {
        private const string TerminalId = "10293847";
        private const string Version = "1.0.0";

        private static readonly Dictionary<string, Dictionary<string, string>> Purchases =
            new Dictionary<string, Dictionary<string, string>>();

        private static Dictionary<string, string> _last;

        private static int Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 8888);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:8888");
            var utf8 = new UTF8Encoding(false);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        var reader = new StreamReader(client.GetStream(), utf8);
                        var writer = new StreamWriter(client.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" };
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            writer.WriteLine(Format(Answer(Parse(line))));
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static Dictionary<string, string> Answer(Dictionary<string, string> request)
        {
            switch (Get(request, "cmd"))
            {
                case "ECHO":
                    return Reply("00", "ارتباط برقرار است");
                case "TERMINAL":
                    return Reply("00", "شناسه پایانه", "tid", TerminalId);
                case "OPERATIONS":
                    return Reply("00", "عملیات مجاز", "tid", TerminalId, "version", Version, "purchase", "1");
                case "PURCHASE":
                    return Purchase(request);
                case "INQUIRY":
                    Dictionary<string, string> found;
                    return Purchases.TryGetValue(Get(request, "rrn") ?? "", out found)
                        ? found
                        : Reply("25", "تراکنشی با این شماره مرجع یافت نشد");
                case "PRINTLAST":
                    return _last ?? Reply("21", "هنوز تراکنشی انجام نشده است");
                default:
                    return Reply("12", "درخواست نامعتبر است");
            }
        }

        private static Dictionary<string, string> Purchase(Dictionary<string, string> request)
        {
            string tid = Get(request, "tid");
            if (tid != null && tid != TerminalId)
            {
                return Reply("58", "شناسه پایانه مطابقت ندارد", "tid", TerminalId);
            }
            int number = Purchases.Count + 1;
            DateTime now = DateTime.Now;
            string rrn = now.ToString("yyMMdd") + number.ToString("D6");
            string amount = Get(request, "amount");
            _last = Reply("00", "تراکنش موفق", "amount", amount, "affective", amount, "rrn", rrn,
                "trace", number.ToString("D6"), "serial", number.ToString("D10"),
                "date", now.ToString("yyyy/MM/dd HH:mm:ss"), "card", "603799******4521",
                "tid", TerminalId);
            Purchases[rrn] = _last;
            return _last;
        }

        private static Dictionary<string, string> Reply(string code, string desc, params string[] pairs)
        {
            var reply = new Dictionary<string, string> { ["code"] = code, ["desc"] = desc };
            for (int i = 0; i < pairs.Length; i += 2)
            {
                reply[pairs[i]] = pairs[i + 1];
            }
            return reply;
        }

        private static string Get(Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, string> Parse(string line)
        {
            return line.Split('@')
                .Select(field => field.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0])
                .ToDictionary(group => group.Key, group => group.Last()[1]);
        }

        private static string Format(Dictionary<string, string> fields)
        {
            return string.Join("@", fields.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}
