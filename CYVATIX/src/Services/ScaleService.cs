/*
 * Reads weights from a serial scale. Connect opens the port as 8 data bits, no parity, one stop
 * bit, ASCII, and hooks DataReceived. The handler adds each chunk to _buffer and splits it on
 * CR/LF. Complete lines go to ProcessScaleLine, which uses TryParseWeight and raises
 * WeightReceived with kilograms and the source unit. RawDataReceived gets every raw chunk, and
 * ErrorReceived gets connection and read errors. Connect and Dispose both call Disconnect, so an
 * instance holds one port at most.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace CYVATIX.Services
{
    public class ScaleService : IDisposable
    {
        private SerialPort? _serialPort;
        private readonly StringBuilder _buffer = new StringBuilder();

        public string PortName { get; private set; } = "";

        public event Action<decimal, string>? WeightReceived;
        public event Action<string>? RawDataReceived;
        public event Action<string>? ErrorReceived;

        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;

        public void Connect(string portName, int baudRate = 9600)
        {
            // Releases any port already open before opening the new one.
            Disconnect();
            try
            {
                _serialPort = new SerialPort
                {
                    PortName = portName,
                    BaudRate = baudRate,
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    Encoding = Encoding.ASCII,
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    DtrEnable = false,
                    RtsEnable = false,
                    NewLine = "\r\n"
                };
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();
                // PortName is set only after Open succeeds; on failure the error is raised as an
                // event and rethrown, and IsConnected stays false.
                PortName = portName;
            }
            catch (Exception ex)
            {
                ErrorReceived?.Invoke("Terazi bağlantı hatası: " + ex.Message);
                throw;
            }
        }

        public void Disconnect()
        {
            try
            {
                if (_serialPort != null)
                {
                    // Detached before closing so no handler runs against a disposed port.
                    _serialPort.DataReceived -= SerialPort_DataReceived;
                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }
            catch
            {
                // ignored
            }
            // Cleared even if the teardown threw.
            PortName = "";
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (_serialPort == null || !_serialPort.IsOpen) return;
                var data = _serialPort.ReadExisting();
                if (string.IsNullOrWhiteSpace(data)) return;

                RawDataReceived?.Invoke(data);
                _buffer.Append(data);

                var text = _buffer.ToString();
                var parts = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // A chunk ending in CR or LF means every part is a complete line, so the buffer
                // empties and the loop below processes them all. Otherwise the last part is
                // partial. For example, "12.5 kg\r\n13." processes "12.5 kg" and keeps "13.", and
                // a later "0 kg\r\n" completes "13.0 kg".
                if (text.EndsWith("\r") || text.EndsWith("\n"))
                {
                    _buffer.Clear();
                }
                else if (parts.Length > 0)
                {
                    _buffer.Clear();
                    if (parts.Length > 1)
                    {
                        for (int i = 0; i < parts.Length - 1; i++)
                            ProcessScaleLine(parts[i]);
                    }
                    _buffer.Append(parts[parts.Length - 1]);
                    return;
                }

                foreach (var p in parts)
                    ProcessScaleLine(p);
            }
            catch (Exception ex)
            {
                ErrorReceived?.Invoke("Terazi okuma hatası: " + ex.Message);
            }
        }

        private void ProcessScaleLine(string line)
        {
            if (TryParseWeight(line, out decimal kilograms, out string sourceUnit))
                WeightReceived?.Invoke(kilograms, sourceUnit);
        }

        /// <summary>
        /// Tries a kilogram pattern first, then grams, then falls back to the last bare number,
        /// read as kilograms. For example, "+0001.250kg" gives 1.250 KG, "500 g" gives 0.5 GRAM,
        /// and "1234" gives 1234 KG.
        /// </summary>
        public static bool TryParseWeight(string input, out decimal kilograms, out string sourceUnit)
        {
            kilograms = 0m;
            sourceUnit = "";
            if (string.IsNullOrWhiteSpace(input)) return false;

            // Turning commas into dots lets "1,25 kg" parse as 1.25 under the invariant culture.
            var clean = input.Trim().Replace(',', '.').ToLowerInvariant();

            var kgMatch = Regex.Match(clean, @"([-+]?\d+(?:\.\d+)?)\s*k(?:g|gr)");
            if (kgMatch.Success && decimal.TryParse(kgMatch.Groups[1].Value, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var kgVal))
            {
                // The sign is dropped, so a reading of -0.3 kg is reported as 0.3.
                kilograms = Math.Abs(kgVal);
                sourceUnit = "KG";
                return true;
            }

            var gramMatch = Regex.Match(clean, @"([-+]?\d+(?:\.\d+)?)\s*(?:g|gr)");
            if (gramMatch.Success && decimal.TryParse(gramMatch.Groups[1].Value, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var gVal))
            {
                kilograms = Math.Abs(gVal) / 1000m;
                sourceUnit = "GRAM";
                return true;
            }

            // With no unit found, the last number in the line is taken.
            var any = Regex.Matches(clean, @"[-+]?\d+(?:\.\d+)?");
            if (any.Count > 0 && decimal.TryParse(any[any.Count - 1].Value, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var last))
            {
                kilograms = Math.Abs(last);
                sourceUnit = "KG";
                return true;
            }
            return false;
        }

        public static string[] GetAvailablePorts() => SerialPort.GetPortNames();

        public void Dispose() => Disconnect();
    }
}
