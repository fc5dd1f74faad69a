using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVex.Pipelines
{

  /// <summary>
  /// Raw message header.
  /// </summary>
  public class RawMessageHeader
  {

    private const int MessageIdLength = 16;
    private const int DirectionFlagLength = 1;
    private const int MessageTypeLength = 2;
    private const int MessagePayloadLength = 4;

    /// <summary>
    /// Wire layout is 16 + 1 + 2 + 4 = 23 bytes: message ID at offset 0, direction at 16, message
    /// type at 17, content length at 19. CopyTo and FromBytes must both use these offsets.
    /// </summary>
    private const int HeaderLength =
      MessageIdLength // Message ID
      + DirectionFlagLength // Request/response flag
      + MessageTypeLength // Message type
      + MessagePayloadLength // Message length (bytes)
      ;

    /// <summary>
    /// The message ID.
    /// </summary>
    public Guid MessageId { get; }


    /// <summary>
    /// The message direction flag.
    /// </summary>
    public RawMessageDirection Direction { get; }


    /// <summary>
    /// The message type.
    /// </summary>
    public ushort MessageType { get; }


    /// <summary>
    /// The length of the header.
    /// </summary>
    internal int Length => HeaderLength;


    /// <summary>
    /// Gets the content length for the message content that follows this header.
    /// </summary>
    /// <remarks>
    /// The content length for the message content that follows this header, which can only be set once.
    /// </remarks>
    public int? ContentLength { get; private set; }


    /// <summary>
    /// Creates a new <see cref="RawMessageHeader"/> instance.
    /// </summary>
    /// <param name="messageId">
    ///   The message ID.
    /// </param>
    /// <param name="direction">
    ///   The message direction.
    /// </param>
    /// <param name="messageType">
    ///   The message type.
    /// </param>
    /// <param name="contentLength">
    ///   The length of the message content, in bytes.
    /// </param>
    private RawMessageHeader(
      Guid messageId,
      RawMessageDirection direction,
      ushort messageType,
      int? contentLength
    ) {
      MessageId = messageId;
      Direction = direction;
      MessageType = messageType;
      ContentLength = contentLength;
    }


    /// <summary>
    /// Creates a new <see cref="RawMessageHeader"/> instance.
    /// </summary>
    /// <param name="messageId">
    ///   The unique ID for the request.
    /// </param>
    /// <param name="direction">
    ///   The message direction.
    /// </param>
    /// <param name="messageType">
    ///   The message type.
    /// </param>
    public RawMessageHeader(
      Guid messageId,
      RawMessageDirection direction,
      ushort messageType
    ) 
      : this(messageId, direction, messageType, null) {
    }

    /// <summary>
    /// Sets the content length for the message.
    /// </summary>
    /// <param name="length">
    ///   The message content length, in bytes.
    /// </param>
    public void SetContentLength(int length) {
      // Content length can be set only once; headers read by FromBytes already carry one, so
      // calling this on them always throws.
      if (ContentLength.HasValue) {
        throw new InvalidOperationException("Content length has already been set.");
      }
      ContentLength = length;
    }


    /// <summary>
    /// Copies the message header state to the supplied byte array.
    /// </summary>
    /// <param name="bytes">
    ///   The destination byte array.
    /// </param>
    /// <param name="offset">
    ///   The byte array offset at which to start copying.
    /// </param>
    internal void CopyTo(byte[] bytes, int offset = 0) {
      // The destination needs at least offset + 23 bytes; otherwise CopyTo throws.
      // Guid.ToByteArray uses the Guid's mixed-endian byte order, which the Guid(byte[])
      // constructor in FromBytes reverses.
      MessageId.ToByteArray().CopyTo(bytes, offset);
      bytes[offset + MessageIdLength] = (byte) Direction;
      // BitConverter writes in machine byte order, so both ends must share endianness; on
      // little-endian machines message type 0x0102 goes out as bytes 02 01.
      BitConverter.GetBytes(MessageType).CopyTo(bytes, offset + MessageIdLength + DirectionFlagLength);
      // Throws InvalidOperationException when SetContentLength was never called, so a header built
      // by the public constructor must get a content length before it is written.
      BitConverter.GetBytes(ContentLength.Value).CopyTo(bytes, offset + MessageIdLength + DirectionFlagLength + MessageTypeLength);
    }


    /// <summary>
    /// Creates a message header from the data contained in the sequence.
    /// </summary>
    /// <param name="bytes">
    ///   The source byte sequence that starts at the beginning of the message header.
    /// </param>
    /// <returns>
    ///   The message header, or <b>null</b> if the byte sequence does not contain a valid message header.
    /// </returns>
    public static RawMessageHeader FromBytes(byte[] bytes) {
      if (bytes == null) {
        throw new ArgumentNullException(nameof(bytes));
      }

      return FromBytes(new ReadOnlySequence<byte>(bytes));
    }


    /// <summary>
    /// Creates a message header from the data contained in the sequence.
    /// </summary>
    /// <param name="bytes">
    ///   The source byte sequence that starts at the beginning of the message header.
    /// </param>
    /// <returns>
    ///   The message header, or <b>null</b> if the byte sequence does not contain a valid message header.
    /// </returns>
    public static RawMessageHeader FromBytes(ReadOnlySequence<byte> bytes) {
      // A sequence shorter than 23 bytes yields null rather than an exception; callers treat null
      // as needing more data.
      if (bytes.Length < HeaderLength) {
        return null;
      }

      // Bytes past the header belong to the content and are ignored here.
      var slice = bytes.Slice(0, HeaderLength);

      var messageId = new Guid(slice
        .Slice(0, MessageIdLength)
        .ToArray()
      );
      var direction = slice
        .Slice(MessageIdLength, DirectionFlagLength)
        .ToArray()
        .First();
      var messageType = BitConverter.ToUInt16(slice
        .Slice(MessageIdLength + DirectionFlagLength, MessageTypeLength)
        .ToArray()
        , 0
      );
      // The length is read as a signed Int32 and is not range-checked, so a negative value can
      // come back from the wire.
      var contentLength = BitConverter.ToInt32(slice
        .Slice(MessageIdLength + DirectionFlagLength + MessageTypeLength)
        .ToArray()
        , 0
      );

      return new RawMessageHeader(
        messageId,
        direction == 0 ? RawMessageDirection.Request : RawMessageDirection.Response,
        messageType, 
        contentLength
      );
    }


    /// <summary>
    /// Creates a message header from data in the specified stream.
    /// </summary>
    /// <param name="stream">
    ///   The stream to read the header data from.
    /// </param>
    /// <param name="cancellationToken">
    ///   A cancellation token used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will read the message header from the supplied stream; or <b>null</b> if the stream did not
    ///   contain enough data to construct a valid header.
    /// </returns>
    public static async Task<RawMessageHeader> FromStreamAsync(Stream stream, CancellationToken cancellationToken) {
      if (stream == null) {
        throw new ArgumentNullException(nameof(stream));
      }

      var buffer = new byte[HeaderLength];
      var totalBytesRead = 0;
      // ReadAsync may return fewer bytes than asked for, so reads continue until all 23 header
      // bytes are in the buffer.
      do {
        var bytesRead = await stream.ReadAsync(buffer, totalBytesRead, buffer.Length - totalBytesRead, cancellationToken).ConfigureAwait(false);
        // A zero-byte read means the stream ended, so a header cut off partway returns null and
        // the bytes already read are dropped.
        if (bytesRead < 1) {
          return null;
        }

        totalBytesRead += bytesRead;
      } while (totalBytesRead < buffer.Length);

      // The buffer is exactly HeaderLength bytes, so FromBytes here never returns null.
      return FromBytes(buffer);
    }

  }

}
