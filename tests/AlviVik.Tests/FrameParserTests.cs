/*
 * Feeds raw bytes to the connection singleton as if they were BLE notifications and records the
 * events it raises. A reading is a letter followed by a big-endian 16-bit value, frames may be
 * split across notifications, and a time frame also leaves its parts in mldpArray. A factor line
 * is ASCII ending in a newline, and GotFactor gets it without its two-letter prefix.
 */
using System.Collections.Generic;
using System.Text;
using AlviVik;
using Plugin.BluetoothLE;
using Xunit;

namespace AlviVik.Tests
{
    public class FrameParserTests
    {
        /// <summary>
        /// Wraps the bytes in one notification result with no characteristic, then calls the
        /// handler directly.
        /// </summary>
        static void Feed(ConnSingleton conn, params byte[] data) => conn.Characteristic_ValueUpdated(new CharacteristicGattResult(null, data));

        [Fact]
        public void SplitReadingFrameGivesEachValueAndTheTimeParts()
        {
            var conn = ConnSingleton.Instance;
            var messages = new List<string>();
            List<string> partsAtTime = null;
            ConnSingleton.messageReceived handler = m =>
            {
                messages.Add(m);
                if (m.StartsWith("t"))
                    partsAtTime = new List<string>(conn.mldpArray);
            };
            conn.GotMessage += handler;
            try
            {
                // Worked example: 'l' 0x01 0x2C gives l300 (0x012C). The frame for 'd' stops after
                // its high byte, at the end of this notification.
                Feed(conn, (byte)'F', (byte)'F', (byte)'l', 0x01, 0x2C, (byte)'d', 0x00);
                // 0x07 completes the 'd' frame from the previous notification (d7), which shows
                // that partial frames carry over. 'r' 0xFF 0xFF gives r65535, and 't' 0x00 0x0C 34
                // gives t1234 with parts 12 and 34.
                Feed(conn, 0x07, (byte)'r', 0xFF, 0xFF, (byte)'t', 0x00, 0x0C, 34);
            }
            finally
            {
                conn.GotMessage -= handler;
            }
            Assert.Equal(new[] { "l300", "d7", "r65535", "t1234" }, messages);
            Assert.Equal(new[] { "t", "12", "34" }, partsAtTime);
        }

        [Fact]
        public void FactorLineGivesGotFactor()
        {
            var conn = ConnSingleton.Instance;
            var factors = new List<string>();
            ConnSingleton.factorReceived handler = f => factors.Add(f);
            conn.GotFactor += handler;
            try
            {
                // The two Z characters and the newline are removed, and only the factor text
                // reaches GotFactor.
                Feed(conn, Encoding.ASCII.GetBytes("ZZL112.5\n"));
            }
            finally
            {
                conn.GotFactor -= handler;
            }
            Assert.Equal(new[] { "L112.5" }, factors);
        }
    }
}
