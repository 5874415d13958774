// پل کارتخوان — ارتباط با کارتخوان از طریق SSP1126.PcPos.dll
//
// ورودی (stdin): هر خط یک درخواست JSON
//     {"id":"<شناسهٔ درخواست>","cmd":"<دستور>","args":{...}}
// خروجی (stdout): فقط پیام‌های JSON، هر خط یک پیام
//     {"id":..,"ok":true,"result":{...}} | {"id":..,"ok":false,"error":{"code":"...","message":"..."}}
// پیام آغاز: {"event":"ready","bridge":"...","dll":"..."}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;

namespace Elralix.PosBridge
{
    /// <summary>
    /// Reads one JSON request per stdin line, dispatches it by its "cmd" field and writes one JSON
    /// reply line to stdout, after a single ready event. Device commands go through Open, which
    /// validates the connection arguments, creates a PcPosFactory over COM or network, initializes
    /// it with a clamped timeout, and hands it to a Link so a using block disposes it. Each device
    /// call opens its own factory; TestConnection opens three in turn, and a COM purchase opens a
    /// short probe before the real one. A BridgeException keeps its own error code, while any other
    /// exception is reported as BRIDGE_EXCEPTION.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Reported both in the ready event and in the info reply.
        /// </summary>
        private const string BridgeVersion = "1.0.0";

        /// <summary>
        /// Bound to the real standard output and kept separately because Main redirects Console.Out
        /// to stderr; Emit writes only through this writer.
        /// </summary>
        private static StreamWriter _out;

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so long request lines and replies are not
        /// rejected by the serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static int Main()
        {
            // UTF8Encoding(false) writes no byte order mark, so the first byte on stdout is the
            // opening brace of the ready event.
            var utf8 = new UTF8Encoding(false);
            // AutoFlush sends each message as soon as it is written, so a reader waiting on a
            // reply is not held up by buffering; NewLine "\n" ends every message with a single LF,
            // also on Windows.
            _out = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };
            var input = new StreamReader(Console.OpenStandardInput(), utf8);

            // هر خروجی ناخواسته (مثلاً از DLL) به stderr می‌رود تا stdout فقط JSON بماند.
            Console.SetOut(Console.Error);

            // The ready event has no id and is written before any input is read; reading the
            // assembly version here loads the card-reader DLL up front.
            Emit(new Dictionary<string, object>
            {
                ["event"] = "ready",
                ["bridge"] = BridgeVersion,
                ["dll"] = typeof(PcPosFactory).Assembly.GetName().Version.ToString()
            });

            string line;
            // The loop ends when stdin closes and ReadLine returns null, after which Main returns
            // 0.
            while ((line = input.ReadLine()) != null)
            {
                // Blank or whitespace-only lines get no reply at all.
                if (line.Trim().Length != 0)
                {
                    Handle(line);
                }
            }
            return 0;
        }

        /// <summary>
        /// Every stdout message passes through here, serialized as one line.
        /// </summary>
        private static void Emit(Dictionary<string, object> message)
        {
            _out.WriteLine(Json.Serialize(message));
        }

        private static void Reply(string id, object result)
        {
            Emit(new Dictionary<string, object>
            {
                ["id"] = id,
                ["ok"] = true,
                ["result"] = result
            });
        }

        /// <summary>
        /// id is null when the line could not be parsed or had no id, and is then serialized as
        /// JSON null.
        /// </summary>
        private static void Fail(string id, string code, string message)
        {
            Emit(new Dictionary<string, object>
            {
                ["id"] = id,
                ["ok"] = false,
                ["error"] = new Dictionary<string, object>
                {
                    ["code"] = code,
                    ["message"] = message
                }
            });
        }

        private static void Handle(string line)
        {
            // Declared outside the try so both catch blocks can echo it; it stays null if parsing
            // fails before the id is read.
            string id = null;
            try
            {
                // A JSON object deserializes to a Dictionary<string, object>; an array or a scalar
                // becomes null through "as" and is reported as BAD_REQUEST, while malformed JSON
                // throws and ends up in the generic catch.
                var request = Json.DeserializeObject(line) as Dictionary<string, object>;
                if (request == null)
                {
                    throw new BridgeException("BAD_REQUEST", "درخواست نامعتبر است.");
                }

                // Convert.ToString turns a numeric id into text, so an id of 7 is echoed back as
                // "7".
                id = request.ContainsKey("id") ? Convert.ToString(request["id"]) : null;
                string cmd = request.ContainsKey("cmd") ? Convert.ToString(request["cmd"]) : "";
                // A missing or non-object "args" becomes an empty dictionary, so the handlers can
                // read from it without null checks.
                var args = Dict(request, "args") ?? new Dictionary<string, object>();

                switch (cmd)
                {
                    case "ping":
                        Reply(id, new Dictionary<string, object> { ["pong"] = true });
                        break;
                    case "info":
                        Reply(id, Info());
                        break;
                    case "ports":
                        Reply(id, new Dictionary<string, object> { ["ports"] = ListPorts() });
                        break;
                    case "test":
                        Reply(id, TestConnection(args));
                        break;
                    case "purchase":
                        Reply(id, Purchase(args));
                        break;
                    case "inquiry":
                        Reply(id, Inquiry(args));
                        break;
                    case "printLast":
                        Reply(id, PrintLast(args));
                        break;
                    default:
                        // A missing "cmd" arrives here as the empty string.
                        throw new BridgeException("UNKNOWN_COMMAND", "دستور ناشناخته: " + cmd);
                }
            }
            catch (BridgeException ex)
            {
                Fail(id, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                // Details are logged to stderr, which is also where Console.Out now points.
                Console.Error.WriteLine("[bridge] " + ex.GetType().Name + ": " + ex.Message);
                Fail(id, "BRIDGE_EXCEPTION", "خطای داخلی پل کارتخوان: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing key, a null value or a null dictionary all read as ""; this lets lookups on
        /// the result of Dict be chained without checking it first.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null)
            {
                return "";
            }
            return Convert.ToString(d[key]).Trim();
        }

        /// <summary>
        /// Absent, null or unconvertible values give 0, as does an overflow; for example "5000"
        /// gives 5000, 12.6 rounds to 13, and "abc" gives 0.
        /// </summary>
        private static long Long(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null)
            {
                return 0L;
            }
            try
            {
                return Convert.ToInt64(d[key]);
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key))
            {
                return null;
            }
            return d[key] as Dictionary<string, object>;
        }

        /// <summary>
        /// The returned factory is already connected and initialized, and it belongs to the caller,
        /// who must dispose it; every caller wraps it in a Link.
        /// </summary>
        private static PcPosFactory Open(Dictionary<string, object> args)
        {
            var connection = Dict(args, "connection");
            string media = Str(connection, "media");
            long requestedTimeout = Long(args, "timeoutSec");
            // A timeout of 0, which is also what a missing value reads as, becomes 120, and the
            // result is clamped to 10..180; for example 5 gives 10, 300 gives 180, and -20 gives
            // 10.
            int timeoutSec = (int)Math.Max(10L, Math.Min(180L, requestedTimeout == 0L ? 120L : requestedTimeout));

            var factory = new PcPosFactory();
            bool connected;
            if (media == "com")
            {
                // Upper-casing lets "com3" pass the pattern as "COM3".
                string port = Str(connection, "port").ToUpperInvariant();
                // Only "COM" followed by one to three digits is accepted, so "COM1000" or "COM3:"
                // are rejected before the device is touched.
                if (!Regex.IsMatch(port, "^COM\\d{1,3}$"))
                {
                    throw new BridgeException("INVALID_PORT", "پورت COM نامعتبر است.");
                }
                // Checked against the ports present right now, so an unplugged cable is reported
                // as PORT_NOT_FOUND instead of a failed connect.
                if (!SerialPort.GetPortNames().Contains(port, StringComparer.OrdinalIgnoreCase))
                {
                    throw new BridgeException("PORT_NOT_FOUND", "پورت " + port + " روی این کامپیوتر پیدا نشد. کابل کارتخوان را وصل کنید.");
                }
                connected = factory.SetCom(port);
            }
            else if (media == "network")
            {
                string ip = Str(connection, "ip");
                IPAddress address;
                // Only IPv4 literals are accepted; host names and IPv6 addresses get INVALID_IP.
                if (!IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new BridgeException("INVALID_IP", "نشانی IP کارتخوان نامعتبر است.");
                }
                connected = factory.SetLan(ip);
            }
            else
            {
                // Reached for any media other than exactly "com" or "network"; the match is
                // case-sensitive because Str does not change the case.
                throw new BridgeException("NO_CONNECTION", "نوع اتصال کارتخوان مشخص نشده است.");
            }

            // On a failed connect or initialization the factory is released here, as no caller
            // gets it to dispose.
            if (!connected)
            {
                new Link(factory).Dispose();
                throw new BridgeException("CONNECT_FAILED", "اتصال به کارتخوان برقرار نشد.");
            }

            try
            {
                factory.Initialization(ResponseLanguage.Persian, timeoutSec, AsyncType.NoneAsync);
            }
            catch
            {
                // The factory is released and the original exception is rethrown, so Handle still
                // reports what went wrong.
                new Link(factory).Dispose();
                throw;
            }
            return factory;
        }

        private static Dictionary<string, object> Info()
        {
            return new Dictionary<string, object>
            {
                ["bridge"] = BridgeVersion,
                ["dll"] = typeof(PcPosFactory).Assembly.GetName().Version.ToString(),
                ["ports"] = ListPorts()
            };
        }

        /// <summary>
        /// The list of ports comes from SerialPort.GetPortNames; WMI only supplies the friendly
        /// names used as descriptions.
        /// </summary>
        private static List<Dictionary<string, object>> ListPorts()
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Matches device names that contain "(COM", such as "USB Serial Device (COM4)",
                // and the regex then pulls out "COM4" as the key.
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        string name = Convert.ToString(device["Name"]);
                        Match match = Regex.Match(name ?? "", "\\((COM\\d+)\\)");
                        if (match.Success)
                        {
                            names[match.Groups[1].Value] = name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure only loses the descriptions; ports are still listed, each using
                // its own name as its description.
                Console.Error.WriteLine("[bridge] WMI: " + ex.Message);
            }

            // Sorting by length first and then by name puts COM2 before COM10, giving an order
            // like COM1, COM2, COM10.
            return SerialPort.GetPortNames()
                .OrderBy(p => p.Length)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(p => new Dictionary<string, object>
                {
                    ["port"] = p,
                    ["description"] = names.ContainsKey(p) ? names[p] : p
                })
                .ToList();
        }

        /// <summary>
        /// Each step uses its own connection; if the echo is not successful, the reply holds only
        /// "echo" and connected=false.
        /// </summary>
        private static Dictionary<string, object> TestConnection(Dictionary<string, object> args)
        {
            var result = new Dictionary<string, object>();

            using (var link = new Link(Open(args)))
            {
                PosResult echo = link.Factory.ConnectionTest();
                result["echo"] = Map(echo);
                bool ok = IsSuccess(echo);
                result["connected"] = ok;
                if (!ok)
                {
                    return result;
                }
            }

            using (var link = new Link(Open(args)))
            {
                PosResult terminal = link.Factory.TerminalID();
                // The key is set even when the value is null, because the check further down reads
                // result["terminalId"] and would throw if the key were missing.
                result["terminalId"] = terminal != null ? terminal.TerminalId : null;
            }

            using (var link = new Link(Open(args)))
            {
                PosResult operations = link.Factory.GetAuthorizedOperations();
                if (operations != null)
                {
                    result["posVersion"] = operations.POS_Version;
                    result["purchaseAllowed"] = operations.IsPurchaseValidOperation;
                    // Falls back to the terminal id from the operations result when the TerminalID
                    // call gave nothing.
                    if (string.IsNullOrEmpty(Convert.ToString(result["terminalId"])))
                    {
                        result["terminalId"] = operations.TerminalId;
                    }
                }
            }

            return result;
        }

        private static Dictionary<string, object> Purchase(Dictionary<string, object> args)
        {
            long amount = Long(args, "amount");
            // Accepts 1,000 to 9,999,999,999; a missing or invalid amount reads as 0 and is
            // rejected here.
            if (amount < 1000L || amount > 9999999999L)
            {
                throw new BridgeException("INVALID_AMOUNT", "مبلغ باید حداقل ۱٬۰۰۰ ریال باشد.");
            }

            // "@" and "=" are replaced with "-", and the text is then cut to 100 characters; for
            // example "a=b@c" becomes "a-b-c".
            string referenceData = Regex.Replace(Str(args, "referenceData"), "[@=]", "-");
            if (referenceData.Length > 100)
            {
                referenceData = referenceData.Substring(0, 100);
            }

            string validTerminalId = Str(args, "validTerminalId");

            // For COM connections a probe with a 15-second timeout runs first, so an unreachable
            // device is reported as DEVICE_UNREACHABLE before the purchase is sent.
            if (Str(Dict(args, "connection"), "media") == "com")
            {
                // A copy is made so the timeout override does not change the args used to open the
                // purchase connection below.
                var probeArgs = new Dictionary<string, object>(args);
                probeArgs["timeoutSec"] = 15L;
                using (var link = new Link(Open(probeArgs)))
                {
                    PosResult echo = link.Factory.ConnectionTest();
                    if (!IsSuccess(echo))
                    {
                        string reason = echo != null && !string.IsNullOrEmpty(echo.ResponseDescription)
                            ? echo.ResponseDescription
                            : "پاسخی دریافت نشد";
                        throw new BridgeException("DEVICE_UNREACHABLE", "ارتباط با کارتخوان برقرار نیست (" + reason + "). کابل و روشن بودن دستگاه را بررسی کنید.");
                    }
                }
            }

            using (var link = new Link(Open(args)))
            {
                // The amount is passed as its decimal string, and an empty referenceData or
                // validTerminalId is passed as null.
                PosResult result = link.Factory.PcStarterPurchase(
                    amount.ToString(),
                    null,
                    null,
                    string.IsNullOrEmpty(referenceData) ? null : referenceData,
                    string.IsNullOrEmpty(validTerminalId) ? null : validTerminalId,
                    null,
                    null,
                    -1,
                    null,
                    -1L);
                // Only a null result is an error; a response with a non-success code is still
                // returned as a normal result for the caller to inspect.
                if (result == null)
                {
                    throw new BridgeException("NO_RESULT", "کارتخوان پاسخی نداد.");
                }
                return Map(result);
            }
        }

        private static Dictionary<string, object> Inquiry(Dictionary<string, object> args)
        {
            // Every non-digit is stripped, so "12-34 56" becomes "123456", and input with no
            // digits is passed as "".
            string rrn = Regex.Replace(Str(args, "rrn"), "\\D", "");
            using (var link = new Link(Open(args)))
            {
                PosResult result = link.Factory.Inquiry(rrn);
                if (result == null)
                {
                    throw new BridgeException("NO_RESULT", "کارتخوان پاسخی نداد.");
                }
                return Map(result);
            }
        }

        private static Dictionary<string, object> PrintLast(Dictionary<string, object> args)
        {
            using (var link = new Link(Open(args)))
            {
                PosResult result = link.Factory.PrintLastReciept();
                if (result == null)
                {
                    throw new BridgeException("NO_RESULT", "کارتخوان پاسخی نداد.");
                }
                return Map(result);
            }
        }

        /// <summary>
        /// All-digit codes lose their leading zeros, so "00" gives "0" and "051" gives "51";
        /// non-numeric codes are only trimmed, and an empty code stays "".
        /// </summary>
        private static string NormalizeCode(string code)
        {
            string trimmed = (code ?? "").Trim();
            if (trimmed.Length == 0 || !trimmed.All(char.IsDigit))
            {
                return trimmed;
            }
            string withoutZeros = trimmed.TrimStart('0');
            if (withoutZeros.Length != 0)
            {
                return withoutZeros;
            }
            return "0";
        }

        private static bool IsSuccess(PosResult r)
        {
            // Success means the normalized code is "0", so "0", "00" and "000" all count.
            return r != null && NormalizeCode(r.ResponseCode) == "0";
        }

        /// <summary>
        /// Copies the result into a plain dictionary for serialization; responseCode is normalized
        /// the same way IsSuccess checks it.
        /// </summary>
        private static Dictionary<string, object> Map(PosResult r)
        {
            if (r == null)
            {
                return null;
            }
            return new Dictionary<string, object>
            {
                ["responseCode"] = NormalizeCode(r.ResponseCode),
                ["responseDescription"] = r.ResponseDescription,
                ["amount"] = r.ReqAmount,
                ["affectiveAmount"] = r.AffectiveAmount,
                ["rrn"] = r.RRN,
                ["traceNumber"] = r.TraceNumber,
                ["serialId"] = r.SerialId,
                ["txnDate"] = r.TxnDate,
                ["cardMask"] = r.CardNumberMask,
                ["terminalId"] = r.TerminalId
            };
        }

        /// <summary>
        /// Handle puts Code into the reply's error.code and Message into error.message.
        /// </summary>
        private sealed class BridgeException : Exception
        {
            public string Code { get; }

            public BridgeException(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        /// <summary>
        /// Lets a using block dispose the factory; exceptions thrown by Dispose are swallowed, so
        /// they cannot replace an exception already in flight or a result being returned.
        /// </summary>
        private sealed class Link : IDisposable
        {
            public PcPosFactory Factory { get; }

            public Link(PcPosFactory factory)
            {
                Factory = factory;
            }

            public void Dispose()
            {
                try
                {
                    Factory.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
