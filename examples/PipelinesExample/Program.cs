/*
 * Writes two framed messages and a cut-off header into a memory stream, then reads them back with
 * RawMessageHeader. Each header is 16 + 1 + 2 + 4 = 23 bytes: message ID, direction byte, message
 * type and content length, followed by the payload. The reading loop reads one header, then
 * exactly its payload, and stops when FromStreamAsync returns null. The example then parses
 * headers from byte arrays of 23 and 22 bytes, and sets a new header's content length twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EvveVex.Pipelines;

namespace PipelinesExample {
    /// <summary>
    /// Reads framed messages (raw header + payload) back from a stream built here.
    /// </summary>
    internal static class Program {
        // The wire layout of a header: 16-byte message id, direction byte, ushort type, int content length.
        private static byte[] Header(Guid id, byte direction, ushort type, int length) =>
            id.ToByteArray().Concat(new[] { direction }).Concat(BitConverter.GetBytes(type)).Concat(BitConverter.GetBytes(length)).ToArray();

        private static void Main() {
            var stream = new MemoryStream();
            // Two messages, one for each direction value, with payloads of different lengths, so
            // the printed lengths differ.
            foreach (var (direction, type, text) in new[] { ((byte) 0, (ushort) 0x0101, "ping"), ((byte) 1, (ushort) 0x0102, "pong, with a longer payload") }) {
                var payload = Encoding.UTF8.GetBytes(text);
                var header = Header(Guid.NewGuid(), direction, type, payload.Length);
                stream.Write(header, 0, header.Length);
                stream.Write(payload, 0, payload.Length);
            }
            // Five bytes are fewer than the 23 a header needs, so this tail tests the reader's
            // end-of-stream case.
            stream.Write(new byte[5], 0, 5); // a header cut off after 5 bytes
            stream.Position = 0;

            RawMessageHeader h;
            // start holds the position after the last complete message, so the final line can
            // print how many bytes were left over (5 here).
            var start = stream.Position;
            while ((h = RawMessageHeader.FromStreamAsync(stream, CancellationToken.None).Result) != null) {
                // ContentLength is nullable; a header read from the stream is expected to carry
                // it.
                var payload = new byte[h.ContentLength.Value];
                // A MemoryStream returns all the bytes requested while they are available, so this
                // reads the whole payload and leaves the position at the next header.
                stream.Read(payload, 0, payload.Length);
                Console.WriteLine($"{h.MessageId} {h.Direction,-8} type 0x{h.MessageType:X4} length {h.ContentLength,2}: {Encoding.UTF8.GetString(payload)}");
                start = stream.Position;
            }
            Console.WriteLine($"stream ended: the last {stream.Length - start} bytes are too few for a header");

            // A 23-byte header that announces 99 content bytes but has no payload; FromBytes
            // parses the header bytes only.
            var bytes = Header(Guid.Empty, 1, 7, 99);
            Console.WriteLine($"FromBytes of 23 bytes: {RawMessageHeader.FromBytes(bytes).Direction} type {RawMessageHeader.FromBytes(bytes).MessageType} length {RawMessageHeader.FromBytes(bytes).ContentLength}");
            // One byte short of a full header; the line prints "null" when FromBytes returns null.
            Console.WriteLine($"FromBytes of 22 bytes: {RawMessageHeader.FromBytes(bytes.Take(22).ToArray())?.ToString() ?? "null"}");

            // Created without a content length, which SetContentLength supplies afterwards.
            var fresh = new RawMessageHeader(Guid.NewGuid(), RawMessageDirection.Request, 7);
            fresh.SetContentLength(3);
            try {
                // The catch prints the message if a second call to SetContentLength throws, and
                // shows that the length remains 3.
                fresh.SetContentLength(4);
            }
            catch (InvalidOperationException e) {
                Console.WriteLine($"second SetContentLength: {e.Message} (length stays {fresh.ContentLength})");
            }
        }
    }
}
