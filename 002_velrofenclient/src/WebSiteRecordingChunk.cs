/*
 * The internal JSON body for one recording chunk: base64 bytes, both session ids and its position.
 */
using System;

namespace velrofen.client
{
    class WebSiteRecordingChunk
    {
        public string Base64 { get; set; }
        public Guid ActivitySessionId { get; set; }
        public Guid ProxySessionId { get; set; }
        public int Index { get; set; }
    }
}
