using System.Collections.Generic;
using System.Text;
using MelsaVik.FirebaseRest;
using Xunit;

namespace Tests.FirebaseRest
{
    public class SseEventParserTests
    {
        [Fact]
        public void SplitChunksAndKeepAlivesYieldWholeEvents()
        {
            var got = new List<(string, string)>();
            var parser = new SseEventParser((e, d) => got.Add((e, d)));
            byte[] bytes = Encoding.UTF8.GetBytes(": keep-alive\r\nevent: put\r\ndata: {\"path\":\"/\",\"data\":\"é\"}\r\n\r\ndata: a\ndata: b\n\n");
            // Feed one byte at a time so the two-byte 'é' is split across chunks.
            for (int i = 0; i < bytes.Length; i++) parser.Feed(new[] { bytes[i] }, 1);
            // The ':' line is a comment and gives no event. The unnamed event is "message", and
            // its two data lines join with '\n'.
            Assert.Equal(new[] { ("put", "{\"path\":\"/\",\"data\":\"é\"}"), ("message", "a\nb") }, got);
        }
    }
}
