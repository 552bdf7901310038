// Small replacement for the bus gateway's app host (its side of IIscAppConnector), which can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using IIscAppLoaderInterfaces;

namespace IscAppHost
{
    /// <summary>
    /// The host side of the app: ETS parameters and linked COs from a parameter file, every value,
    /// LED code and read request printed to standard output.
    /// </summary>
    public class HostConnector : IIscAppConnector
    {
        private readonly IIscAppV2 _app;
        private readonly Dictionary<uint, int> _numberParameters = new Dictionary<uint, int>();
        private readonly Dictionary<uint, IPAddress> _ipParameters = new Dictionary<uint, IPAddress>();

        /// <summary>
        /// Linked COs; the value (null if none) answers RequestValueRead.
        /// </summary>
        private readonly Dictionary<uint, object> _linkedCos = new Dictionary<uint, object>();
        private readonly object _outputLock = new object();
        private int _reqCounter;

        /// <summary>
        /// Reads the parameter file: lines `param n int`, `ip n a.b.c.d`, `co n [value]`, `#` comments.
        /// </summary>
        public HostConnector(IIscAppV2 app, string parameterFile)
        {
            _app = app;
            var lineNumber = 0;
            foreach (var rawLine in File.ReadAllLines(parameterFile))
            {
                lineNumber++;
                var line = rawLine.Split('#')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                var parts = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                switch (parts.Length > 1 ? parts[0] : string.Empty)
                {
                    case "param" when parts.Length == 3:
                        _numberParameters[uint.Parse(parts[1])] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                        break;

                    case "ip" when parts.Length == 3:
                        _ipParameters[uint.Parse(parts[1])] = IPAddress.Parse(parts[2]);
                        break;

                    case "co":
                        _linkedCos[uint.Parse(parts[1])] = parts.Length == 3 ? ParseValue(parts[2]) : null;
                        break;

                    default:
                        throw new FormatException($"{parameterFile}:{lineNumber}: expected 'param <n> <int>', 'ip <n> <a.b.c.d>' or 'co <n> [<value>]'");
                }
            }
        }

        /// <summary>
        /// `true`/`false` → bool, an invariant number → double, anything else → the string.
        /// </summary>
        public static object ParseValue(string text)
        {
            text = text.Trim();
            if (bool.TryParse(text, out var boolValue))
            {
                return boolValue;
            }
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
            {
                return doubleValue;
            }
            return text;
        }

        /// <summary>
        /// Hands a bus value to the app with the next request counter.
        /// </summary>
        public void Send(uint coId, object value)
        {
            _app.OnValueReceived(coId, value, (uint)Interlocked.Increment(ref _reqCounter));
        }

        public void WriteValue(uint coId, object value)
        {
            Print($"WRITE {coId} {Format(value)}");
        }

        public bool IsCoActive(uint coId)
        {
            return _linkedCos.ContainsKey(coId);
        }

        public void SetRunLedCode(int code)
        {
            Print($"LED {code}");
        }

        public int ReadNumberParameter(uint number)
        {
            return _numberParameters.TryGetValue(number, out var value) ? value : 0;
        }

        public IPAddress ReadIpParameter(uint number)
        {
            return _ipParameters.TryGetValue(number, out var value) ? value : IPAddress.Any;
        }

        /// <summary>
        /// Prints the request; a linked CO with a value in the file is answered on a pool thread.
        /// </summary>
        public void RequestValueRead(uint coId)
        {
            Print($"READ {coId}");
            if (_linkedCos.TryGetValue(coId, out var value) && value != null)
            {
                ThreadPool.QueueUserWorkItem(state => Send(coId, value));
            }
        }

        private void Print(string line)
        {
            lock (_outputLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case bool boolValue:
                    return boolValue ? "true" : "false";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
