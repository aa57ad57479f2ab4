/*
 * Turns a server-sent-events byte stream into (event name, data) callbacks. Bytes are collected
 * until a newline, and each whole line is decoded as UTF-8 at once, so a multibyte character split
 * across chunks still decodes. Comment lines are skipped, "event:" and "data:" lines fill pending
 * fields, and a blank line sends those fields to the callback. Fields that no blank line has
 * closed stay pending across Feed calls until Flush.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelsaVik.FirebaseRest
{
    public sealed class SseEventParser
    {
        private readonly Action<string, string> onEvent;
        private string pendingEvent;
        private string pendingData;
        /// <summary>
        /// Raw bytes of the current unfinished line. They are kept between Feed calls so that a
        /// line split across network chunks is joined before it is decoded.
        /// </summary>
        private readonly List<byte> lineBytes = new(512);

        public SseEventParser(Action<string, string> onEvent)
        {
            this.onEvent = onEvent;
        }

        public void Feed(byte[] data, int length)
        {
            // Only the first length bytes of data are read.
            if (data == null || length < 1) return;
            for (int i = 0; i < length; i++)
            {
                byte b = data[i];

                // Only '\n' ends a line. A trailing '\r' is removed when the line is decoded, so
                // CRLF works, but a lone '\r' does not end a line.
                if (b == (byte)'\n')
                {
                    string line = DecodeAndResetLine();
                    ProcessLine(line);
                    continue;
                }

                lineBytes.Add(b);
            }
        }

        public void Feed(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Feed(bytes, bytes.Length);
        }

        public void Flush()
        {
            DispatchPending();
        }

        private string DecodeAndResetLine()
        {
            int count = lineBytes.Count;
            // For example, the bytes of "data: x\r" give count 7 and the line "data: x".
            if (count > 0 && lineBytes[count - 1] == (byte)'\r') count--;
            string line = count == 0 ? string.Empty : Encoding.UTF8.GetString(lineBytes.ToArray(), 0, count);
            lineBytes.Clear();
            return line;
        }

        private void ProcessLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                DispatchPending();
                return;
            }

            if (line[0] == ':')
                return;

            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                // For example, "event: put" gives the event name "put".
                pendingEvent = line.Substring(6).Trim();
                return;
            }

            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                string payload = line.Substring(5);
                // Only one leading space is removed: "data:  x" gives " x".
                if (payload.Length > 0 && payload[0] == ' ')
                    payload = payload.Substring(1);
                // Several data lines in one event are joined with "\n": the lines "a" and "b" give
                // "a\nb".
                pendingData = pendingData == null ? payload : pendingData + "\n" + payload;
            }
        }

        private void DispatchPending()
        {
            // A blank line with no pending fields sends nothing, so repeated blank lines produce
            // no empty events.
            if (pendingEvent == null && pendingData == null)
                return;

            // An event made only of data lines is reported under the name "message".
            string e = pendingEvent ?? "message";
            string d = pendingData ?? string.Empty;
            onEvent?.Invoke(e, d);
            pendingEvent = null;
            pendingData = null;
        }
    }
}
