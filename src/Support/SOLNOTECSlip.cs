/*
 * Implements SLIP byte framing: encode wraps a message between END bytes with END and ESC escaped,
 * and Add is an incremental decoder that collects bytes across calls and raises onFrame for each
 * complete, valid frame. Decoder state lives in inFrame, escaping and buffer, so one instance
 * serves one stream, and reset discards a partial frame.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class SOLNOTECSlip
    {
        public const byte cEnd = 192;
        public const byte FrameEsc = 219;
        public const byte cEscEnd = 220;
        public const byte FrameEscEsc = 221;

        public Action<byte[]> onFrame;
        public int maxFrame = 4096;

        #region member variables
        private bool inFrame;
        private bool escaping;
        private readonly List<byte> buffer = new List<byte>();
        #endregion

        public static byte[] encode(byte[] message)
        {
            // Example: {0x01, 0xC0} encodes to C0 01 DB DC C0; a null message gives just two END
            // bytes.
            List<byte> result = new List<byte>((message != null ? message.Length : 0) + 8) { cEnd };
            if (message != null)
            {
                foreach (byte value in message)
                {
                    if (value == cEnd)
                    {
                        result.Add(FrameEsc);
                        result.Add(cEscEnd);
                    }
                    else if (value == FrameEsc)
                    {
                        result.Add(FrameEsc);
                        result.Add(FrameEscEsc);
                    }
                    else
                    {
                        result.Add(value);
                    }
                }
            }
            result.Add(cEnd);
            return result.ToArray();
        }

        public void Add(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            foreach (byte value in data)
            {
                if (value == cEnd)
                {
                    // An END closes a frame only if one was open, no escape is pending and bytes
                    // were collected; any END also starts the next frame, so bytes before the
                    // first END are dropped.
                    byte[] frame = inFrame && !escaping && buffer.Count > 0 ? buffer.ToArray() : null;
                    buffer.Clear();
                    inFrame = true;
                    escaping = false;
                    if (frame != null)
                    {
                        onFrame?.Invoke(frame);
                    }
                }
                else if (inFrame)
                {
                    if (escaping)
                    {
                        escaping = false;
                        if (value == cEscEnd)
                        {
                            buffer.Add(cEnd);
                        }
                        else if (value == FrameEscEsc)
                        {
                            buffer.Add(FrameEsc);
                        }
                        else
                        {
                            // An ESC followed by anything other than ESC_END or ESC_ESC discards
                            // the frame until the next END.
                            buffer.Clear();
                            inFrame = false;
                        }
                    }
                    else if (value == FrameEsc)
                    {
                        escaping = true;
                    }
                    else
                    {
                        buffer.Add(value);
                    }
                    // A maxFrame below 2 falls back to 4096; a frame growing past the limit is
                    // dropped and the stream resyncs on the next END.
                    if (buffer.Count > (maxFrame < 2 ? 4096 : maxFrame))
                    {
                        buffer.Clear();
                        inFrame = false;
                    }
                }
            }
        }

        public void reset()
        {
            buffer.Clear();
            inFrame = false;
            escaping = false;
        }
    }
}
