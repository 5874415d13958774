// Stand-in replacement for the card terminal vendor's SSP1126.PcPos.dll, written from the calls that
// src/Program.cs makes. It talks to a terminal over TCP (port 8888) or a serial port, one line of
// UTF-8 text each way: fields "key=value" joined by "@".

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SSP1126.PcPos.BaseClasses;

namespace SSP1126.PcPos.BaseClasses
{
    public enum ResponseLanguage
    {
        Persian,
        English
    }

    public enum AsyncType
    {
        NoneAsync,
        Async
    }

    public class PosResult
    {
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string ReqAmount { get; set; }
        public string AffectiveAmount { get; set; }
        public string RRN { get; set; }
        public string TraceNumber { get; set; }
        public string SerialId { get; set; }
        public string TxnDate { get; set; }
        public string CardNumberMask { get; set; }
        public string TerminalId { get; set; }
        public string POS_Version { get; set; }
        public bool IsPurchaseValidOperation { get; set; }
    }
}

namespace SSP1126.PcPos.Infrastructure
{
    public class PcPosFactory : IDisposable
    {
        private const int LanPort = 8888;

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private IDisposable _link;
        private Stream _stream;
        private StreamReader _reader;
        private int _timeoutSec = 120;

        public bool SetLan(string ip)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(ip, LanPort);
            }
            catch (SocketException)
            {
                client.Dispose();
                return false;
            }
            Attach(client, client.GetStream());
            return true;
        }

        public bool SetCom(string port)
        {
            var serial = new SerialPort(port);
            try
            {
                serial.Open();
            }
            catch (Exception)
            {
                serial.Dispose();
                return false;
            }
            Attach(serial, serial.BaseStream);
            return true;
        }

        public void Initialization(ResponseLanguage language, int timeoutSec, AsyncType asyncType)
        {
            _timeoutSec = timeoutSec;
        }

        public PosResult ConnectionTest()
        {
            return Call("cmd=ECHO");
        }

        public PosResult TerminalID()
        {
            return Call("cmd=TERMINAL");
        }

        public PosResult GetAuthorizedOperations()
        {
            return Call("cmd=OPERATIONS");
        }

        /// <summary>
        /// Only the amount, the reference data and the valid terminal ID reach the terminal; the
        /// reserved parameters are accepted for the caller's sake and not sent.
        /// </summary>
        public PosResult PcStarterPurchase(string amount, string reserved1, string reserved2, string referenceData,
            string validTerminalId, string reserved3, string reserved4, int reserved5, string reserved6, long reserved7)
        {
            string request = "cmd=PURCHASE@amount=" + amount;
            if (referenceData != null)
            {
                request += "@ref=" + referenceData;
            }
            if (validTerminalId != null)
            {
                request += "@tid=" + validTerminalId;
            }
            return Call(request);
        }

        public PosResult Inquiry(string rrn)
        {
            return Call("cmd=INQUIRY@rrn=" + rrn);
        }

        public PosResult PrintLastReciept()
        {
            return Call("cmd=PRINTLAST");
        }

        public void Dispose()
        {
            _link?.Dispose();
            _link = null;
            _stream = null;
        }

        private void Attach(IDisposable link, Stream stream)
        {
            _link = link;
            _stream = stream;
            _reader = new StreamReader(stream, Utf8);
        }

        /// <summary>
        /// Sends one request line and waits for one reply line; null when the link is closed or
        /// no reply comes in time, and the link is then closed.
        /// </summary>
        private PosResult Call(string request)
        {
            if (_stream == null)
            {
                return null;
            }
            try
            {
                byte[] data = Utf8.GetBytes(request + "\n");
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
                Task<string> reply = _reader.ReadLineAsync();
                if (reply.Wait(TimeSpan.FromSeconds(_timeoutSec)) && reply.Result != null)
                {
                    return Parse(reply.Result);
                }
            }
            catch (Exception)
            {
            }
            Dispose();
            return null;
        }

        private static PosResult Parse(string line)
        {
            var fields = new Dictionary<string, string>();
            foreach (string field in line.Split('@'))
            {
                int equals = field.IndexOf('=');
                if (equals > 0)
                {
                    fields[field.Substring(0, equals)] = field.Substring(equals + 1);
                }
            }
            Func<string, string> get = key => fields.ContainsKey(key) ? fields[key] : null;
            return new PosResult
            {
                ResponseCode = get("code"),
                ResponseDescription = get("desc"),
                ReqAmount = get("amount"),
                AffectiveAmount = get("affective"),
                RRN = get("rrn"),
                TraceNumber = get("trace"),
                SerialId = get("serial"),
                TxnDate = get("date"),
                CardNumberMask = get("card"),
                TerminalId = get("tid"),
                POS_Version = get("version"),
                IsPurchaseValidOperation = get("purchase") == "1"
            };
        }
    }
}
