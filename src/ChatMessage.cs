/*
 * Holds one chat entry: sequence number, type, text and timestamp.
 */
using System;

namespace galrador
{
    public class ChatMessage
    {
        public int Sequence { get; set; }
        public string Type { get; set; }
        public string Content { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
