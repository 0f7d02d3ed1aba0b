/*
 * Parses one JSON text into an event with a type and content, and turns any parse or mapping
 * failure into null, so callers test for null instead of catching.
 */
using System;
using System.Web.Script.Serialization;

namespace galrador
{
    public class AgentEvent
    {
        private static readonly JavaScriptSerializer _jsonSerializer = new JavaScriptSerializer();

        public string type;
        public string content;

        public static AgentEvent FromJson(string json)
        {
            try
            {
                return _jsonSerializer.Deserialize<AgentEvent>(json);
            }
            catch (Exception)
            {
                // Not JSON, or not an event object
                return null;
            }
        }
    }
}
